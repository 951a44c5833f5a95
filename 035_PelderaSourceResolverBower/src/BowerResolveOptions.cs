/*
 * Options passed to the Bower resolver: production dependency type, the resolver's class name, and
 * the .bowerrc path found for the manifest; a null path is stored as an empty string.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerResolveOptions : ResolveOptions
    {
        public string ConfigFilePath { get; }

        public BowerResolveOptions(string configFilePath = null) : base(DependencyType.Production, nameof(BowerDependencyResolver))
        {
            ConfigFilePath = configFilePath ?? "";
        }
    }
}

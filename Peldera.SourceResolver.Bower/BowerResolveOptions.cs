/*
 * Resolve options for one Bower manifest. They fix the dependency type to Bower and the resolver
 * name to BowerDependencyResolver, and store the .bowerrc path, turning null into an empty string.
 */
#region

using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

#endregion

#nullable enable

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerResolveOptions : ResolveOptions
    {
        public string ConfigFilePath { get; }

        public BowerResolveOptions(string? configFilePath = null) :
            base(DependencyType.Bower, nameof(BowerDependencyResolver))
        {
            ConfigFilePath = configFilePath ?? string.Empty;
        }
    }
}

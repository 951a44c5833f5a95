/*
 * Carries the per-manifest npm settings chosen by the analyzer into resolution: whether to
 * install, Lerna use and hoisting, workspaces, and an optional config file path.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmResolveOptions : ResolveOptions
    {
        public bool InstallDependencies { get; }
        public bool UseLerna { get; }
        public bool LernaHoist { get; }
        public bool Workspaces { get; }
        public string? ConfigFileFullPath { get; }

        /// <summary>
        /// The dependency type and resolver name are fixed, so every instance targets the npm
        /// resolver.
        /// </summary>
        public NpmResolveOptions(bool installDependencies, bool useLerna, bool lernaHoist, bool workspaces, string? configFileFullPath = null) :
            base(DependencyType.Npm, "NpmDependencyResolver")
        {
            InstallDependencies = installDependencies;
            UseLerna = useLerna;
            LernaHoist = lernaHoist;
            Workspaces = workspaces;
            ConfigFileFullPath = configFileFullPath;
        }
    }
}

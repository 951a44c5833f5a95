/*
 * Tells the scanner which manifest files belong to npm and which named resolver handles them.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new("package.json, package-lock.json, npm-shrinkwrap.json");

        public DependencyType DependencyType => DependencyType.Npm;

        /// <summary>
        /// Same string as the Named registration in NpmRegistrarModule.
        /// </summary>
        public string DependencyResolver => "NpmDependencyResolver";
    }
}

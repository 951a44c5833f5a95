/*
 * Declares the npm manifest, lock and shrinkwrap file names as one comma-separated pattern that
 * decides which files npm resolution handles.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new("package.json, package-lock.json, npm-shrinkwrap.json");
    }
}

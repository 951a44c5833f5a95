/*
 * Lists the file patterns the npm resolver handles: package.json, package-lock.json and
 * npm-shrinkwrap.json. A new ScanFilePattern is built each time the property is read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.ManifestFileConfiguration;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns =>
        new(PackagesConstants.PackageJson, PackagesConstants.PackageLockJson, PackagesConstants.NpmShrinkwrapJson);
}

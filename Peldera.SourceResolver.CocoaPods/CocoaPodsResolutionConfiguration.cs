/*
 * Declares that scanning should pick up files named Podfile and Podfile.lock for CocoaPods
 * resolution.
 */
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(
        Constants.ManifestFileName,
        Constants.LockFileName);
}

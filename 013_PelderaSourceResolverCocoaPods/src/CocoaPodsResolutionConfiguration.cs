/*
 * Declares Podfile and Podfile.lock as the file names this resolution picks up, building a new
 * ScanFilePattern on each read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.CocoaPods
{
    public sealed class CocoaPodsResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(new[] { Constants.ManifestFileName, Constants.LockFileName });
    }
}

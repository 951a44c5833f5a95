/*
 * Declares the manifest and lock file names as the file patterns handled here. A new pattern
 * object is built on each read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.RubyGems;

public class RubyGemsResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new([Constants.ManifestFileName, Constants.LockFileName]);
}

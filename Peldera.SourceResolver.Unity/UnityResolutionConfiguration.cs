/*
 * Limits Unity resolution to two patterns, the manifest and lock file names from Constants, and
 * builds a new pattern on each read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Unity;

public sealed class UnityResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(Constants.ManifestFileName, Constants.LockFileName);
}

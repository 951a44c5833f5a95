/*
 * Declares package.json and yarn.lock as the files Yarn resolution handles, building a new pattern
 * on each read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn;

public class YarnResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new("package.json", "yarn.lock");
}

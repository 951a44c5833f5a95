/*
 * Declares go.mod and go.sum as the file names Go modules resolution handles, building a fresh
 * pattern on every read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.GoModules;

public class GoModulesResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(new[]
    {
        "go.mod",
        "go.sum"
    });
}

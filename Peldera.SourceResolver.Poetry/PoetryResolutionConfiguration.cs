/*
 * Declares the two file names the scan collects for Poetry; the getter builds a new pattern object
 * on every access.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Poetry;

public sealed class PoetryResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(new[]
    {
        "pyproject.toml",
        "poetry.lock",
    });
}

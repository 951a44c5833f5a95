/*
 * Declares the two file names this resolver handles; a new pattern object is built each time the
 * property is read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Poetry
{
    public sealed class PoetryResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new(new[] { "pyproject.toml", "poetry.lock" });
    }
}

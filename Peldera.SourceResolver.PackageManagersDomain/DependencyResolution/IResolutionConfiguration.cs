/*
 * Exposes the file patterns that this resolution configuration supports.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

public interface IResolutionConfiguration
{
    ScanFilePattern SupportedFilePatterns { get; }
}

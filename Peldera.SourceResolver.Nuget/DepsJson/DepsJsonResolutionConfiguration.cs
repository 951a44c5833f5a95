/*
 * Tells the scanning infrastructure that deps.json resolution applies to files matching the shared
 * deps.json pattern from Constants.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget.DepsJson;

public class DepsJsonResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => Constants.DepsJsonFilePattern;
}

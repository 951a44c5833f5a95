using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget;

/// <summary>
/// Configuration object for Nuget Legacy dependency resolver
/// </summary>
public class NugetLegacyResolutionConfiguration : IResolutionConfiguration
{
    /// <inheritdoc/>
    public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("packages.config");
}

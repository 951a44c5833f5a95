using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget;

/// <summary>
/// Configuration object for Nuget dependency resolver
/// </summary>
public class NugetResolutionConfiguration : IResolutionConfiguration
{
    /// <inheritdoc/>
    public ScanFilePattern SupportedFilePatterns => Constants.ManifestFilePattern;
}

/*
 * Claims packages.config files for the legacy resolver.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget;

[ExcludeFromCodeCoverage]
public class NugetLegacyResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new("packages.config");
}

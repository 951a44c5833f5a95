/*
 * Routes packages.config files, as NuGet dependencies, to the resolver registered under the name
 * "NugetLegacyDependencyResolver"; this string must match that registration.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget;

public class NugetLegacyResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(Constants.LegacyManifestFileName);
    public Infrastructure.DependencyType DependencyType => Infrastructure.DependencyType.Nuget;
    public string DependencyResolver => "NugetLegacyDependencyResolver";
}

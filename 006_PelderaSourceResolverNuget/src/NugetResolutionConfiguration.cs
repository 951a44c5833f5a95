/*
 * Routes project files matching *.csproj, as NuGet dependencies, to the resolver registered under
 * the NugetDependencyResolver class name.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget;

public class NugetResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => Constants.ManifestFilePattern;
    public Infrastructure.DependencyType DependencyType => Infrastructure.DependencyType.Nuget;
    public string DependencyResolver => nameof(NugetDependencyResolver);
}

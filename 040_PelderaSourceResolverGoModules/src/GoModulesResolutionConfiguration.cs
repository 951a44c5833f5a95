/*
 * Maps Go module files, go.mod and go.sum given as one comma-separated pattern, to the GoModules
 * type and to the resolver registered under GoModulesDependencyResolver's name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.GoModules;

public class GoModulesResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new("go.mod,go.sum");
    public DependencyType DependencyType => DependencyType.GoModules;
    public string DependencyResolver => nameof(GoModulesDependencyResolver);
}

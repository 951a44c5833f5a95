/*
 * Tells the scanner that package.json and yarn.lock files are handled as Yarn dependencies by the
 * resolver registered under YarnDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn;

public class YarnResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new("package.json, yarn.lock");
    public DependencyType DependencyType => DependencyType.Yarn;
    public string DependencyResolver => nameof(YarnDependencyResolver);
}

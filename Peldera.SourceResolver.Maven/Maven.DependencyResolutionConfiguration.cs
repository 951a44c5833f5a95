/*
 * Declares that Maven dependency resolution applies to scan files matching the pom.xml pattern.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenDependencyResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("pom.xml");
}

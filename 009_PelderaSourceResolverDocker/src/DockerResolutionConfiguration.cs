/*
 * Tells the scan which files this resolver handles: any whose name matches the Dockerfile*
 * pattern.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Docker;

public class DockerResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => Constants.ContainerScanFilePattern;
}

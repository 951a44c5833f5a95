/*
 * Tells the resolution framework which file patterns belong to Docker scanning and which named
 * resolver handles them.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Docker;

public class DockerResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => Constants.ContainerScanFilePattern;

    public DependencyType DependencyType => DependencyType.Docker;
    /// <summary>
    /// Must equal the name the resolver is registered under in the registrar module.
    /// </summary>
    public string DependencyResolver => "DockerDependencyResolver";
}

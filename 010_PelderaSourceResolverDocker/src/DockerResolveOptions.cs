/*
 * Carries the container files and build-argument configuration files for one Docker resolution,
 * tagged with the Docker type and resolver name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerResolveOptions : ResolveOptions
{
    public IEnumerable<string> ContainerFiles { get; }
    public IEnumerable<string> SettingsFiles { get; }

    public DockerResolveOptions(IEnumerable<string> containerFiles, IEnumerable<string> settingsFiles)
        : base(DependencyType.Docker,
            "DockerDependencyResolver")
    {
        // Both sequences are stored as passed in, so a lazy query passed here is evaluated again
        // on each enumeration.
        ContainerFiles = containerFiles;
        SettingsFiles = settingsFiles;
    }
}

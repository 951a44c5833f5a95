/*
 * Carries the inputs of one Docker resolution, either a list of image names or Dockerfiles with
 * their settings files. Both constructors tag the options with the Docker dependency type and the
 * Docker resolver's name, and any property the chosen constructor does not set stays null.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerResolveOptions : ResolveOptions
{
    public IEnumerable<string> ContainerImages { get; }
    public IEnumerable<string> ContainerFiles { get; }
    public IEnumerable<string> SettingsFiles { get; }
    
    public DockerResolveOptions(IEnumerable<string> containerImages) 
        : base(DependencyType.Docker, nameof(DockerDependencyResolver))
    {
        ContainerImages = containerImages;
    }
    
    public DockerResolveOptions(IEnumerable<string> containerFiles, IEnumerable<string> settingsFiles) 
        : base(DependencyType.Docker, nameof(DockerDependencyResolver)) 
    {
        ContainerFiles = containerFiles;
        SettingsFiles = settingsFiles;
    }
}

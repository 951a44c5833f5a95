using Peldera.SourceResolver.Docker.AuthorizationToken;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;

public sealed class DockerExtractor : IRepositoryExtractor
{
    private const string Repository = "registry.hub.docker.com";
    public int Priority => 0;

    public ContainerRegistryInfoDto GetContainerRegistry(string image)
    {
        return new ContainerRegistryInfoDto(ContainerRegistry.Docker, image, Repository);
    }
}

/*
 * A registry extractor with priority 0 that never returns null, so any image that reaches it is
 * assigned to Docker Hub's registry host.
 */
using ImageResolver.Domain.Registry;

namespace ImageResolver.BusinessLogic.ImageExtractor.RegistryExtractor;

public sealed class DockerExtractor : IRepositoryExtractor
{
    private const string Repository = "registry.hub.docker.com";
    public int Priority => 0;

    public ContainerRegistryInfoDto GetContainerRegistry(string image)
    {
        return new ContainerRegistryInfoDto(ContainerRegistry.Docker, image, Repository);
    }
}

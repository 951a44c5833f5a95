/*
 * Immutable record of an image's registry, its image name and an optional host. The host is set to
 * an empty string when the two-argument constructor is used.
 */
using ImageResolver.Domain.Registry;

namespace ImageResolver.BusinessLogic.ImageExtractor.RegistryExtractor;

public sealed class ContainerRegistryInfoDto
{
    public ContainerRegistry ContainerRegistry { get; }
    public string Image { get; }
    public string Host { get; }

    public ContainerRegistryInfoDto(ContainerRegistry containerRegistry, string image)
        : this(containerRegistry, image, string.Empty)
    {
    }

    public ContainerRegistryInfoDto(ContainerRegistry containerRegistry, string image, string host)
    {
        ContainerRegistry = containerRegistry;
        Image = image;
        Host = host;

    }
}

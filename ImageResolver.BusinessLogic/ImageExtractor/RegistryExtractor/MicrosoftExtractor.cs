/*
 * Recognises images whose name begins with mcr.microsoft.com and returns the fixed host as the
 * registry. The text after the first slash becomes the image name. Its priority value is 1.
 */
using ImageResolver.Domain.Registry;

namespace ImageResolver.BusinessLogic.ImageExtractor.RegistryExtractor;

public sealed class MicrosoftExtractor : IRepositoryExtractor
{
    private const string Repository = "mcr.microsoft.com";

    public int Priority => 1;

    public ContainerRegistryInfoDto? GetContainerRegistry(string image)
    {
        if (!image.StartsWith(Repository))
        {
            return null;
        }
        
        // Example: "mcr.microsoft.com/dotnet/runtime:8.0" gives image name "dotnet/runtime:8.0".
        var imageName = image[(image.IndexOf('/') + 1)..];
        return new ContainerRegistryInfoDto(ContainerRegistry.MCR, imageName, Repository);
    }
}

namespace ImageResolver.BusinessLogic.ImageExtractor.RegistryExtractor;

public interface IRepositoryExtractor
{
    /// <summary>Extractors are asked from the highest priority down; the first that knows the image wins.</summary>
    int Priority { get; }

    ContainerRegistryInfoDto? GetContainerRegistry(string image);
}

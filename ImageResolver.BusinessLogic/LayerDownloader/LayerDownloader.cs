/*
 * Fetches image manifests and layer blobs for a ContainerStage, using a per-stage folder under the
 * images path as an on-disk cache. A manifest or layer file that already exists is reused instead
 * of downloaded. GetAllLayersFromStage turns the manifest's fsLayers into LayerNode entries keyed
 * by blob sum, each naming its .tar path and the preceding layer as parent. DownloadLayer then
 * fills one of those paths by decompressing the downloaded stream. Both methods log failures and
 * return instead of throwing.
 */
using System.Net;
using Amazon.ECR;
using ImageResolver.BusinessLogic.Disposable;
using ImageResolver.BusinessLogic.FileSystem;
using ImageResolver.BusinessLogic.OperatingSystem;
using ImageResolver.BusinessLogic.RepositoryInteractor;
using ImageResolver.Domain;
using ImageResolver.Domain.Registry;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;

namespace ImageResolver.BusinessLogic.LayerDownloader;

public sealed class LayerDownloader : ILayerDownloader
{
    private const string ImageManifestFileName = "manifest";
    private const string DockerNamespace = "library";
    private readonly IImageInteractor _imageInteractor;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private IOperatingSystemProvider _operatingSystemProvider;

    public LayerDownloader(IImageInteractor imageInteractor, IExtendedLogger logger, IFileSystem fileSystem, IOperatingSystemProvider operatingSystemProvider)
    {
        _imageInteractor = imageInteractor;
        _fileSystem = fileSystem;
        _operatingSystemProvider = operatingSystemProvider;
        _logger = logger;
    }

    public async Task<IDictionary<string, LayerNode>> GetAllLayersFromStage(ContainerStage image, string imagesPath)
    {
        Dictionary<string, LayerNode> layers = new();
        try
        {
            var imageName = GetImageNameWithNameSpace(image.ContainerRegistry, image.ImageName);
            var imagePath = CreateImageFolderPath(image, imagesPath);
            var manifestPath = Path.Combine(imagePath.Path, ImageManifestFileName);
            string manifest;
            // Once the manifest is written, later calls for the same stage folder read it back
            // instead of fetching it again.
            if (!_fileSystem.FileExists(manifestPath))
            {
                manifest = await _imageInteractor.DownloadManifest(image.ContainerRegistry, image.ContainerRegistryHost, imageName, image.ImageTag);
                await _fileSystem.WriteFileAsync(manifestPath, manifest);
            }
            else
            {
                _logger.Info($"Manifest for: {image.ImageName}:{image.ImageTag} already exist");
                manifest = await _fileSystem.ReadFileAsync(manifestPath);
            }

            // Duplicate blob sums are removed by LayerDto equality before indexing. If the JSON is
            // null or has no fsLayers, Layers is null and Distinct throws; the general catch below
            // logs this and an empty map is returned.
            var layersList = (JsonConvert.DeserializeObject<ManifestDto>(manifest) ?? new ManifestDto()).Layers!.Distinct().ToList();

            for (var i = 0; i < layersList.Count; i++)
            {
                // The first layer has an empty parent id, and each later layer points to the hash
                // of the entry before it. For example, [sha256:aa, sha256:bb] gives aa with parent
                // "" and bb with parent aa.
                var parentLayerId = "";
                if (i > 0)
                {
                    parentLayerId = GetLayerHash(layersList[i - 1].BlobSum);
                }

                var layer = layersList[i];
                var layerId = GetLayerHash(layer.BlobSum);
                LayerNode node = new(GetLayerFilePath(layerId, imagePath), layerId, parentLayerId);
                layers.TryAdd(layer.BlobSum, node);
            }
        }
        catch (WebException e)
        {
            _logger.Warning(e.Message);
        }
        catch (AmazonECRException e)
        {
            _logger.Warning(e.Message);
        }
        catch (Exception e)
        {
            _logger.Error(e.Message, e);
        }

        return layers;
    }

    public async Task DownloadLayer(ContainerStage image, string layerBlobSum, LayerNode layerNode)
    {
        try
        {
            var imageName = GetImageNameWithNameSpace(image.ContainerRegistry, image.ImageName);
            
            // An existing file at the node's LayerPath counts as already downloaded.
            if (_fileSystem.FileExists(layerNode.LayerPath))
            {
                _logger.Info($"Layer: {layerNode.LayerId} for: {image.ImageName}:{image.ImageTag} already exist");
                return;
            }
            
            var dataStream = await _imageInteractor.DownloadLayer(image.ContainerRegistry, image.ContainerRegistryHost, imageName, layerBlobSum);
            await _fileSystem.DecompressStream(dataStream, layerNode.LayerPath);
        }
        catch (AmazonECRException e)
        {
            _logger.Warning(e.Message);
        }
        catch (Exception e)
        {
            _logger.Error(e.Message, e);
        }
    }
    
    /// <summary>
    /// Docker Hub names without a slash get the library namespace, so "nginx" becomes
    /// "library/nginx". Names like "bitnami/redis", and names from other registries, pass through
    /// unchanged.
    /// </summary>
    private static string GetImageNameWithNameSpace(ContainerRegistry registry, string imageName)
    {
        if (registry == ContainerRegistry.DockerHub && !imageName.Contains('/'))
        {
            return DockerNamespace + '/' + imageName;
        }
        return imageName;
    }

    /// <summary>
    /// Only the folder's Path is used; the per-stage subfolder name comes from
    /// ContainerStage.GetFolderName.
    /// </summary>
    private DisposableFolder CreateImageFolderPath(ContainerStage image, string imagesPath) => new(Path.Combine(imagesPath, image.GetFolderName()), _logger, _operatingSystemProvider);
    
    /// <summary>
    /// Keeps the text after the last colon, so "sha256:abc" gives "abc". A blob sum without a colon
    /// is returned whole.
    /// </summary>
    private static string GetLayerHash(string layerBlobSum) => layerBlobSum.Split(':').Last();

    /// <summary>
    /// Called with the layer hash, so "abc" maps to the path imagePath/abc.tar.
    /// </summary>
    private static string GetLayerFilePath(string layerBlobSum, DisposableFolder imagePath) =>
        Path.Combine(imagePath.Path, $"{layerBlobSum}.tar");
}

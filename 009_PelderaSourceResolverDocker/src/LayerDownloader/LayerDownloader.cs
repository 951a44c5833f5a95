/*
 * Reads image manifests and fetches layer blobs for one container stage, caching both on disk
 * under a per-image folder. GetAllLayersFromStage loads the manifest from disk if present, or
 * otherwise through the image interactor and then saves it. It turns the manifest's distinct
 * layers into LayerNodes chained by parent id, each with a .tar path. DownloadLayer later fetches
 * one blob and decompresses it to that path unless the file is already there. Both methods log
 * failures as warnings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon.ECR;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.RepositoryInteractor;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.LayerDownloader;

public sealed class LayerDownloader : ILayerDownloader
{
    private readonly IImageInteractor _imageInteractor;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private IOperatingSystemProvider _operatingSystemProvider;

    private const string ImageManifestFileName = "manifest";
    private const string DockerNamespace = "library";

    public LayerDownloader(IImageInteractor imageInteractor, IExtendedLogger logger, IFileSystem fileSystem, IOperatingSystemProvider operatingSystemProvider)
    {
        _imageInteractor = imageInteractor;
        _fileSystem = fileSystem;
        _operatingSystemProvider = operatingSystemProvider;
        _logger = logger;
    }

    public async Task<IDictionary<string, LayerNode>> GetAllLayersFromStage(ContainerStage image, string imagesPath)
    {
        var layers = new Dictionary<string, LayerNode>();
        try
        {
            var imageNameSpace = GetImageNameWithNameSpace(image.ContainerRegistry, image.ImageName);
            var imagePath = CreateImageFolderPath(image, imagesPath);
            var manifestPath = Path.Combine(imagePath.Path, ImageManifestFileName);
            string manifest;
                
            if (!_fileSystem.FileExists(manifestPath))
            {
                manifest = await _imageInteractor.DownloadManifest(image.ContainerRegistry, image.ContainerRegistryHost, imageNameSpace, image.ImageTag);
                await _fileSystem.WriteFileAsync(manifestPath, manifest);
            }
            else
            {
                _logger.Info($"Manifest for: {image.ImageName}:{image.ImageTag} already exist");
                manifest = await _fileSystem.ReadFileAsync(manifestPath);
            }
                
            // A null deserialisation result falls back to a default ManifestDto instead of failing
            // on null.
            var manifestDto = JsonConvert.DeserializeObject<ManifestDto>(manifest) ?? new ManifestDto();
            // Distinct compares LayerDto by BlobSum and keeps first occurrences in order, so a
            // repeated digest appears once.
            var layersList = manifestDto.Layers.Distinct().ToList();
            for (var i = 0; i < layersList.Count; i++)
            {
                // The first layer has an empty parent id and each later one points to the previous
                // layer's hash: digests a, b, c give parents "", a, b.
                var parentLayerId = "";
                if (i > 0)
                    parentLayerId = GetLayerHash(layersList[i - 1].BlobSum);
                    
                var layerDigest = layersList[i];
                var layerId = GetLayerHash(layerDigest.BlobSum);
                var layerPath = GetLayerFilePath(layerId, imagePath);
                var layerNode = new LayerNode(layerPath, layerId, parentLayerId);
                
                // Keyed by the full blob digest, which DownloadLayer needs for the registry
                // request.
                layers.TryAdd(layerDigest.BlobSum, layerNode);
            }
        }
        catch (WebException ex)
        {
            _logger.Warning(ex.Message);
        }
        catch (AmazonECRException ex)
        {
            _logger.Warning(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex.Message, ex);
        }

        return layers;
    }

    public async Task DownloadLayer(ContainerStage image, string layerBlobSum, LayerNode layerNode)
    {
        try
        {
            var imageNameSpace = GetImageNameWithNameSpace(image.ContainerRegistry, image.ImageName);
                    
            // An existing file at the layer path counts as already downloaded and skips the
            // request.
            if (_fileSystem.FileExists(layerNode.LayerPath))
            {
                _logger.Info($"Layer: {layerNode.LayerId} for: {image.ImageName}:{image.ImageTag} already exist");
                return;
            }
                    
            var stream = await _imageInteractor.DownloadLayer(image.ContainerRegistry, image.ContainerRegistryHost, imageNameSpace, layerBlobSum);
            await _fileSystem.DecompressStream(stream, layerNode.LayerPath);
        }
        catch (AmazonECRException ex)
        {
            _logger.Warning(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex.Message, ex);
        }
    }
        
    private static string GetImageNameWithNameSpace(ContainerRegistry registry, string imageName)
    {
        // Docker Hub official images live under the library namespace, so nginx becomes
        // library/nginx, while user/app stays as it is.
        if (registry == ContainerRegistry.Hub && !imageName.Contains('/'))
            return $"{DockerNamespace}/{imageName}"; 
            
        return imageName;
    }
        
    private DisposableFolder CreateImageFolderPath(ContainerStage image, string imagesPath)
    {
        // Only builds the folder object; unlike CreateLocalRepository, it does not call Create.
        return new DisposableFolder(Path.Combine(imagesPath, image.GetFolderName()), _logger, _operatingSystemProvider);
    }
        
    private static string GetLayerHash(string layerBlobSum)
    {
        // Keeps the text after the last colon, so sha256:abc123 gives abc123; a value with no
        // colon comes back whole.
        return layerBlobSum.Split(':').Last();
    }

    private static string GetLayerFilePath(string layerBlobSum, DisposableFolder imagePath)
    {
        var layerPath = Path.Combine(imagePath.Path, $"{layerBlobSum}.tar");
        var basePath = Path.GetFullPath(imagePath.Path);
        // The trailing separator stops a sibling such as /img/foo2 from passing the prefix test
        // for /img/foo.
        if (!Path.EndsInDirectorySeparator(basePath))
            basePath += Path.DirectorySeparatorChar;

        // Throws when the name, for example one holding ../, would put the .tar outside the image
        // folder.
        if (!Path.GetFullPath(layerPath).StartsWith(basePath, StringComparison.Ordinal))
            throw new InvalidOperationException($"Layer {layerBlobSum} resolves outside of the image folder");

        return layerPath;
    }
}

/*
 * Resolves the image layers of a container stage from Docker Hub and extracts them to disk.
 * GetAllLayersFromStage downloads and saves the manifest, then builds one LayerNode per distinct
 * layer. Each node points at a .tar path in the image folder and names the previous layer's hash
 * as its parent. DownloadLayer takes such a node, fetches the blob with its own fresh token and
 * decompresses it to the node's path. Bare image names are placed under the library namespace
 * before any request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Peldera.SourceResolver.Docker.DockerHub;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.LayerDownloader
{
    public sealed class DockerHubLayerDownloader : ILayerDownloader
    {
        private readonly IDockerHubInteractor _dockerHubInteractor;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private const string ImageManifestFileName = "manifest";
        private const string DockerNamespace = "library";

        public DockerHubLayerDownloader(IDockerHubInteractor dockerHubInteractor, IExtendedLogger logger, IFileSystem fileSystem)
        {
            _dockerHubInteractor = dockerHubInteractor;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public async Task DownloadLayer(ContainerStage image, string layerBlobSum, LayerNode layerNode)
        {
            var imageName = GetImageNameWithNameSpace(image.ImageName);
            var token = await _dockerHubInteractor.GetBearerToken(imageName);

            var layer = await _dockerHubInteractor.DownloadLayer(imageName, layerBlobSum, token);

            await _fileSystem.DecompressStream(layer, layerNode.LayerPath);
        }

        public async Task<IDictionary<string, LayerNode>> GetAllLayersFromStage(ContainerStage image, string imagesPath)
        {
            var layers = new Dictionary<string, LayerNode>();
            try
            {
                var imageName = GetImageNameWithNameSpace(image.ImageName);
                var token = await _dockerHubInteractor.GetBearerToken(imageName);

                var imagePath = CreateImageFolder(image, imagesPath);
                var manifestPath = Path.Combine(imagePath.Path, ImageManifestFileName);

                var manifest = await _dockerHubInteractor.DownloadManifest(imageName, image.ImageTag, token);

                await _fileSystem.WriteFileAsync(manifestPath, manifest);

                // Layers are deduplicated using the layer type's own equality before parents are
                // assigned; if the manifest deserializes to null, a default ManifestDto is used.
                var layersDto = (JsonConvert.DeserializeObject<ManifestDto>(manifest) ?? new ManifestDto()).Layers.Distinct().ToList();

                for (var index = 0; index < layersDto.Count; index++)
                {
                    // The first layer has an empty parent hash; every later one points at the hash
                    // of the layer just before it in the deduplicated list.
                    var layerParentHash = "";
                    if (index > 0)
                        layerParentHash = GetLayerHash(layersDto[index - 1].BlobSum);

                    var layerDto = layersDto[index];
                    var layerHash = GetLayerHash(layerDto.BlobSum);

                    var layerNode = new LayerNode(GetLayerFilePath(layerHash, imagePath), layerHash, layerParentHash);
                    // Keyed by the full blob sum; if two entries share one, TryAdd keeps the
                    // first.
                    layers.TryAdd(layerDto.BlobSum, layerNode);
                }
            }
            catch (WebException ex)
            {
                // Network failures log a warning and unexpected ones log an error. In both cases
                // the layers collected so far, possibly none, are returned rather than thrown.
                _logger.Warning(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }

            return layers;
        }

        private static string GetLayerFilePath(string layerBlobSum, DisposableFolder imagePath)
        {
            var layerFileName = layerBlobSum + ".tar";
            return Path.Combine(imagePath.Path, layerFileName);
        }

        /// <summary>
        /// Drops the algorithm prefix: "sha256:abc" gives "abc", and a value without a colon is
        /// returned whole.
        /// </summary>
        private static string GetLayerHash(string layerBlobSum)
        {
            return layerBlobSum.Split(':').Last();
        }

        private DisposableFolder CreateImageFolder(ContainerStage image, string imagesPath)
        {
            var folderName = image.GetFolderName();

            return new DisposableFolder(Path.Combine(imagesPath, folderName), _logger);
        }

        private static string GetImageNameWithNameSpace(string imageName)
        {
            // For example, "ubuntu" becomes "library/ubuntu", while "myorg/app" is left as it is.
            return !imageName.Contains("/") ? DockerNamespace + "/" + imageName : imageName;
        }
    }
}

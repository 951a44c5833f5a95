/*
 * Resolves already built images by pulling each one with docker, saving it to a tar in the cache
 * directory and extracting its layers. It hands those layers to the layer package extractor,
 * writes the JSON-serialized result to the output file and returns it. Each image name is wrapped
 * as a "FROM" line so the image extractor parses it like a Dockerfile instruction. Layers form a
 * chain where each layer's parent is the one before it. No cached layer data is passed to the
 * extractor.
 */
using ImageResolver.BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;
using ImageResolver.BusinessLogic.BuiltImagesResolver.LayerSettings;
using ImageResolver.BusinessLogic.Cache;
using ImageResolver.BusinessLogic.ImageExtractor;
using ImageResolver.BusinessLogic.LayerDownloader;
using ImageResolver.BusinessLogic.LayersPackageExtractor;
using ImageResolver.Domain;
using Newtonsoft.Json;

namespace ImageResolver.BusinessLogic.BuiltImagesResolver;

public class BuiltImagesResolver : IBuiltImagesResolver
{
    private readonly IDockerCommandExecutor _dockerCommandExecutor;
    private readonly ILayersPackageExtractor _layersPackageExtractor;
    private readonly IImageExtractor _imageExtractor;
    private readonly FileSystem.IFileSystem _fileSystem;
    private readonly ILayersSettings _layersSettings;

    public BuiltImagesResolver(IDockerCommandExecutor dockerCommandExecutor,
        ILayersPackageExtractor layersPackageExtractor, IImageExtractor imageExtractor, FileSystem.IFileSystem fileSystem,
        ILayersSettings layersSettings)
    {
        _dockerCommandExecutor = dockerCommandExecutor;
        _layersPackageExtractor = layersPackageExtractor;
        _imageExtractor = imageExtractor;
        _fileSystem = fileSystem;
        _layersSettings = layersSettings;
    }

    public async Task<ContainerResolutionResult> GetPackagesFromBuiltImages(ICollection<string> images, string cacheDir, string scanId,
        string tenantId, string outputFilePath)
    {
        // Prefixing "FROM " lets the extractor parse a bare image reference with its Dockerfile
        // parsing.
        var resolvedDockerImages = images.Select(image => _imageExtractor.GetResolvedDockerFromBuiltImage("FROM " + image)).ToList();
        
        var layersPerImage = CreateLayersPerImage(resolvedDockerImages, cacheDir, scanId);
        
        var response = await _layersPackageExtractor.GetPackagesByLayers(layersPerImage,
            new Dictionary<string, DockerCacheDto>(), resolvedDockerImages);
        await _fileSystem.WriteFileAsync(outputFilePath, JsonConvert.SerializeObject(response));
        
        return response;
    }

    private Dictionary<string, ICollection<LayerNode>> CreateLayersPerImage(List<ResolvedDockerImage> resolvedDockerImages, string cacheDir, string scanId)
    {
        var layersPerImage = new Dictionary<string, ICollection<LayerNode>>();
        
        // Every image in one call reuses this tar path and extraction directory, named after the
        // scan id or a fresh GUID.
        var layersTarFileName = _layersSettings.GetLayersTarFileName(scanId);
        var outputPath = $"{cacheDir}/{layersTarFileName}";
        var outputTarPath = $"{outputPath}.tar";

        foreach (var resolvedDockerImage in resolvedDockerImages)
        {
            // Only the first stage of each resolved image is pulled and saved.
            var containerStage = resolvedDockerImage.Stages.First();
            var imageReference = QuoteArgument($"{containerStage.ImageName}:{containerStage.ImageTag}");
            _dockerCommandExecutor.ExecuteDockerCommand(cacheDir, $"pull {imageReference}");
            _dockerCommandExecutor.ExecuteDockerCommand(cacheDir, $"save --output {QuoteArgument(outputTarPath)} {imageReference}");

            // Captured output is requested only here, and the full image id text is stored on the
            // stage as returned.
            var imagesOutput = _dockerCommandExecutor
                .ExecuteDockerCommand(cacheDir,
                    $"images --no-trunc --quiet {imageReference}", retrieveOutput: true).Output;
            containerStage.ImageId = imagesOutput;

            var layers = _fileSystem.ReadAndWriteToDirectory(outputTarPath, outputPath);
            // Drops each entry's last character, and an empty entry would make the range throw.
            var layerIds = layers.Select(layer => layer[..^1]).ToList();

            var resolvedLayers = layerIds.Select((layer, index) =>
            {
                // The first layer has parent "". With ids [L1, L2, L3] the parents are "", L1, L2,
                // and L2's tar path is "{outputPath}/L2/layer.tar".
                var parentLayer = index == 0 ? "" : layerIds[index - 1];
                return new LayerNode($"{outputPath}/{layer}/layer.tar", layer, parentLayer);
            }).ToList();
            
            // TryAdd keeps the first image's layers when two images produce the same stage key.
            layersPerImage.TryAdd(containerStage.GetKey(), resolvedLayers);
        }

        return layersPerImage;
    }

    private static string QuoteArgument(string value)
    {
        // Wraps the value in double quotes and escapes embedded quotes with a backslash, so my"img
        // becomes "my\"img".
        return $"\"{value.Replace("\"", "\\\"")}\"";
    }
}

/*
 * Turns a set of Dockerfiles into packages grouped by image layer. The image extractor step finds
 * the images, and the download step maps each stage to its layers. The layer ids are then looked
 * up in the cache, and only after that are layers downloaded, with the cache hits passed along.
 * Layers and cached data are handed to the package extractor. GetImageNames runs the same first
 * two steps and stops there, formatting the stage keys as image names. Proxy settings are pushed
 * into the shared provider before any step runs.
 */
using System.Collections;

namespace ImageResolver.BusinessLogic;

using ImageResolver.BusinessLogic.Cache;
using ImageResolver.BusinessLogic.HttpRequests;
using ImageResolver.BusinessLogic.ImageExtractor;
using ImageResolver.BusinessLogic.LayerDownloader;
using ImageResolver.BusinessLogic.LayersPackageExtractor;
using ImageResolver.Domain;
using ImageResolver.Domain.Proxy;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

public class ImageResolver : IImageResolver
{
    private readonly IExtendedLogger _logger;
    private readonly IImageExtractorStep _imageExtractorStep;
    private readonly IDownloadLayersStep _downloadLayersStep;
    private readonly IDockerCacheHandler _dockerCacheHandler;
    private readonly IProxySettingsProvider _proxySettingsProvider;
    private readonly ILayersPackageExtractor _layersPackageExtractor;
    
    public ImageResolver(
        IExtendedLogger logger,
        IImageExtractorStep imageExtractorStep,
        IDownloadLayersStep downloadLayersStep,
        IDockerCacheHandler dockerCacheHandler,
        IProxySettingsProvider proxySettingsProvider,
        ILayersPackageExtractor layersPackageExtractor)
    {
        _logger = logger;
        _imageExtractorStep = imageExtractorStep;
        _downloadLayersStep = downloadLayersStep;
        _dockerCacheHandler = dockerCacheHandler;
        _proxySettingsProvider = proxySettingsProvider;
        _layersPackageExtractor = layersPackageExtractor;
    }

    /// <summary>
    /// The order matters: the cache lookup needs the layer ids, and the download and package steps
    /// both need the cache result.
    /// </summary>
    public async Task<ContainerResolutionResult> ResolveDockerFilesAsync(string baseDirectory, IEnumerable<string> dockerFiles,
                                                        IEnumerable<string>? settingsFiles = null, ProxySettings? proxySettings = null)
    {
        // When proxySettings is null the provider is not called, so whatever it already holds
        // stays in effect for these steps.
        if (proxySettings != null)
        {
            _proxySettingsProvider.SetProxySettings(proxySettings);
        }
        
        IList<ResolvedDockerImage> resolvedDockerImages = _imageExtractorStep.ExtractImages(baseDirectory, dockerFiles, settingsFiles);
        
        var allLayers = await  _downloadLayersStep.GetLayersFromImages(resolvedDockerImages, baseDirectory);

        // A null or empty layer map becomes an empty id list, so the cache is still queried and
        // returns no hits.
        IEnumerable<string> layersIds = allLayers.IsNullOrEmpty() ? new List<string>() : GetLayersIds(allLayers);
        
        var dataFromCache = await  _dockerCacheHandler.GetData(layersIds);

        // The keys of the cache result are the layer ids that were found there, and they are what
        // the download step is told about.
        ICollection<string> layersFromCache = dataFromCache.Keys;

        foreach (string layerId in layersFromCache.EmptyIfNull())
        {
            _logger.Debug($"[CACHE] - Found layer: {layerId}");
        }
        
        // Receives every layer along with the ids already cached, so the download step decides
        // which layers it fetches.
        IDictionary<string,ICollection<LayerNode>> layers = await _downloadLayersStep.DownloadLayers(allLayers, layersFromCache, baseDirectory);

        return await _layersPackageExtractor.GetPackagesByLayers(layers, dataFromCache, resolvedDockerImages);;
    }
    
    public async Task<List<string>> GetImageNames(string baseDirectory, IEnumerable<string> dockerFiles,
                                                  IEnumerable<string>? settingsFiles = null, ProxySettings? proxySettings = null)
    {
        if (proxySettings != null)
        {
            _proxySettingsProvider.SetProxySettings(proxySettings);
        }
        
        IList<ResolvedDockerImage> resolvedDockerImages = _imageExtractorStep.ExtractImages(baseDirectory, dockerFiles, settingsFiles);

        var allLayers = await _downloadLayersStep.GetLayersFromImages(resolvedDockerImages, baseDirectory);

        // Builds names from the stage keys, e.g. host "docker.io", image "nginx", tag "latest"
        // gives "docker.io/nginx:latest".
        return allLayers.Keys.Select(e => $"{GetRegistry(e)}{e.ImageName}:{e.ImageTag}").ToList();
    }
    
    /// <summary>
    /// Amazon and Azure stages get no host prefix, so they become just "nginx:latest". Every other
    /// registry gets its host followed by a slash.
    /// </summary>
    private static string GetRegistry(ContainerStage containerRegistry) => 
        containerRegistry.ContainerRegistry is not Domain.Registry.ContainerRegistry.Amazon and not Domain.Registry.ContainerRegistry.Azure
            ? $"{containerRegistry.ContainerRegistryHost}/"
            : "";

    /// <summary>
    /// Flattens the layers of all stages into one lazy sequence that is only walked when the cache
    /// handler enumerates it. Ids that appear in more than one stage are yielded once per stage.
    /// </summary>
    private static IEnumerable<string> GetLayersIds(IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers)
    {
        foreach ((var _, var layers) in allLayers)
        {
            foreach ((var _, LayerNode node) in layers)
            {
                yield return node.LayerId;
            }
        }
    }
}

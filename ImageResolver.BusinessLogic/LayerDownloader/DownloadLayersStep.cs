/*
 * Gathers each resolved image's layer descriptions per stage, then downloads the layers that are
 * not already cached. Both phases share one working folder, held in _imagesFolder and created on
 * first use as a GUID-named directory under the base directory; Dispose removes it.
 * GetLayersFromImages produces the stage-to-layers map that DownloadLayers later takes, together
 * with the cached layer ids.
 */
using ImageResolver.BusinessLogic.Disposable;
using ImageResolver.BusinessLogic.OperatingSystem;
using ImageResolver.Domain;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace ImageResolver.BusinessLogic.LayerDownloader;

public sealed class DownloadLayersStep : IDownloadLayersStep, IDisposable
{
    private readonly ILayerDownloader _layerDownloader;
    private readonly IExtendedLogger _logger;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    /// <summary>
    /// Null until CreateLocalRepository first runs. After that every call returns this same folder,
    /// so one instance owns at most one folder.
    /// </summary>
    private DisposableFolder? _imagesFolder;

    public DownloadLayersStep(ILayerDownloader layerDownloader,
        IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _layerDownloader = layerDownloader;
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public async Task<IDictionary<ContainerStage, IDictionary<string, LayerNode>>> GetLayersFromImages(
        IEnumerable<ResolvedDockerImage> resolvedDockerImages,
        string baseDirectory)
    {
        var allLayers = new Dictionary<ContainerStage, IDictionary<string, LayerNode>>();

        foreach (var dockerImage in resolvedDockerImages)
        {
            // Only the first iteration creates the folder; later images get the same instance
            // back.
            _imagesFolder = CreateLocalRepository(baseDirectory);
            await GetLayersPerStage(dockerImage, _imagesFolder, allLayers);
        }

        return allLayers;
    }

    private async Task GetLayersPerStage(ResolvedDockerImage resolvedDockerImage,
        DisposableFolder imagesPath,
        IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers)
    {
        foreach (var stage in resolvedDockerImage.Stages)
        {
            var layers = await _layerDownloader.GetAllLayersFromStage(stage, imagesPath.Path);
            Dictionary<string, LayerNode> layerNodes = new();
            foreach (var (key, layerNode) in layers)
            {
                layerNodes.Add(key, layerNode);
            }
            // TryAdd keeps the layers of the first occurrence when an equal stage is already
            // present.
            allLayers.TryAdd(stage, layerNodes);
        }
    }

    public async Task<IDictionary<string, ICollection<LayerNode>>> DownloadLayers(
        IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers, ICollection<string> layersFromCache, string baseDirectory)
        => await _logger.CaptureSpanAsync(nameof(DownloadLayersStep),
            () => DownloadLayersPerStage(allLayers, layersFromCache, baseDirectory));

    private async Task<IDictionary<string, ICollection<LayerNode>>> DownloadLayersPerStage(
        IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers, ICollection<string> layersFromCache, string baseDirectory)
    {
        var downloadedLayers = new Dictionary<string, ICollection<LayerNode>>();
        // Returns the folder made by GetLayersFromImages if that already ran; otherwise a new one
        // is created here.
        _imagesFolder = CreateLocalRepository(baseDirectory);
        await DownloadLayer(allLayers, layersFromCache, downloadedLayers);

        return downloadedLayers;
    }

    private async Task DownloadLayer(IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers,
        ICollection<string> layersFromCache,
        IDictionary<string, ICollection<LayerNode>> downloadedLayers)
    {
        foreach (var (containerStage, layers) in allLayers)
        {
            // Every layer of a stage is reported under the stage's key, cached or not; only the
            // download below is skipped for cached ids. A repeated key keeps its first set of
            // layers.
            downloadedLayers.TryAdd(containerStage.GetKey(), layers.Values);
            // Layers are downloaded one at a time. For example, with layer ids a, b and c and a
            // cache holding b, only a and c are fetched.
            foreach (var (layerBlobSum, value) in layers .Where(layer => !layersFromCache.Contains(layer.Value.LayerId)))
            {
                await _layerDownloader.DownloadLayer(containerStage, layerBlobSum, value);
            }
        }
    }

    private DisposableFolder CreateLocalRepository(string baseDirectory)
    {
        if (_imagesFolder is not null)
        {
            return _imagesFolder;
        }
        
        // A new GUID gives the folder a distinct name under baseDirectory.
        var path = Guid.NewGuid().ToString();
        return new DisposableFolder(Path.Combine(baseDirectory, path), _logger, _operatingSystemProvider).Create();
    }

    /// <summary>
    /// Does nothing when no folder was ever created.
    /// </summary>
    public void Dispose() => _imagesFolder?.Dispose();
}

/*
 * Resolves the system packages and distributions of container images through a fixed pipeline. The
 * options go into the shared provider first. Then come, in order: image extraction, layer listing,
 * a cache lookup by layer id, layer download, and package and distribution extraction. Freshly
 * extracted data is merged with cached data, with fresh data winning. Only the fresh data is
 * written back to the cache before the result builder assembles the final result.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.DistributionExtractor;
using Peldera.SourceResolver.Docker.ImageExtractor;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.Docker.ResultBuilder;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerDependencyResolver : IContainerResolver
{
    private readonly IDistributionExtractorStep _distributionExtractorStep;
    private readonly IPackageExtractorStep _packageExtractorStep;
    private readonly IDockerCacheHandler _dockerCacheHandler;
    private readonly IImageExtractorStep _imageExtractorStep;
    private readonly IDownloadLayersStep _downloadLayersStep;
    private readonly IResultBuilderStep _resultBuilderStep;
    private readonly IExtendedLogger _logger;
    private readonly IDockerResolveOptionsProvider _dockerResolveOptionsProvider;

    public DockerDependencyResolver(IImageExtractorStep imageExtractorStep, IDownloadLayersStep downloadLayersStep,
        IPackageExtractorStep packageExtractorStep, IDistributionExtractorStep distributionExtractorStep,
        IResultBuilderStep resultBuilderStep, IDockerCacheHandler dockerCacheHandler,
        IExtendedLogger logger, IDockerResolveOptionsProvider dockerResolveOptionsProvider)
    {
        _distributionExtractorStep = distributionExtractorStep;
        _packageExtractorStep = packageExtractorStep;
        _imageExtractorStep = imageExtractorStep;
        _downloadLayersStep = downloadLayersStep;
        _dockerCacheHandler = dockerCacheHandler;
        _resultBuilderStep = resultBuilderStep;
        _logger = logger;
        _dockerResolveOptionsProvider = dockerResolveOptionsProvider;
    }

    /// <summary>
    /// Runs the whole resolution inside an APM span named after this class.
    /// </summary>
    public Task<ContainerResolutionResult> ResolveContainers(string baseDirectory, ResolveOptions resolveOptions)
    {
        return _logger.CaptureSpanAsync(nameof(DockerDependencyResolver),
            () => Resolve(baseDirectory, resolveOptions), ApmSpanLabel.CustomSpan);
    }

    private async Task<ContainerResolutionResult> Resolve(string baseDirectory, ResolveOptions resolveOptions)
    {
        // Options of any other type give an empty result with both arguments null, not an
        // exception.
        if (resolveOptions is not DockerResolveOptions dockerResolveOptions)
        {
            _logger.Error("resolveOptions is not DockerResolveOptions");
            return new ContainerResolutionResult(null, null);
        }

        // Stored before any step runs, so anything that reads the provider later in this async
        // flow sees these options.
        _dockerResolveOptionsProvider.SetDockerResolveOptions(dockerResolveOptions);
        var resolvedDockerImages = _imageExtractorStep.ExtractImages(baseDirectory, dockerResolveOptions.ContainerFiles);
        var allLayers = await _downloadLayersStep.GetLayersFromImages(resolvedDockerImages, baseDirectory, resolveOptions);

        // A null or empty layer map gives an empty id list; otherwise ids are yielded lazily, one
        // per layer in every stage, so an id shared by two stages appears twice.
        IEnumerable<string> layerIdsFromAllDownloadedLayers =
            allLayers.IsNullOrEmpty() ? new List<string>() : GetLayersIds(allLayers);

        // The cache is keyed by layer id, so its keys are the layers already known.
        var dataFromCache = await _dockerCacheHandler.GetData(layerIdsFromAllDownloadedLayers);
        var layersFromCache = dataFromCache.Keys;

        foreach (var layer in layersFromCache.EmptyIfNull())
        {
            _logger.Debug($"[CACHE] - Found layer: {layer}");
        }

        // The cached layer ids are passed alongside the full layer map, and the downloaded layers
        // come back grouped by stage key.
        var downloadedLayers = await _downloadLayersStep.DownloadLayers(allLayers, layersFromCache, baseDirectory);

        var packagesPerLayer = _packageExtractorStep.ExtractPackages(downloadedLayers, layersFromCache);
        var distributionsPerLayer =
            _distributionExtractorStep.ExtractDistributions(downloadedLayers, layersFromCache);

        Dictionary<string, IEnumerable<SystemPackageDto>> packagesByLayer = new();
        Dictionary<string, string> distributionByLayer = new();

        // Cached entries are copied into plain dictionaries so they can be merged with the freshly
        // extracted ones.
        foreach (var (layer, data) in dataFromCache)
        {
            packagesByLayer.TryAdd(layer, data.Packages);
            distributionByLayer.TryAdd(layer, data.Distribution);
        }

        // Fresh extraction wins: if layer "a" has packages both from extraction and from the
        // cache, the extracted list is kept.
        var allPackages = MergeDataFirstWins(packagesPerLayer, packagesByLayer);

        var allDistributions = MergeDataFirstWins(distributionsPerLayer, distributionByLayer);

        var distributionsByImage =
            _distributionExtractorStep.ExtractDistributionByImage(downloadedLayers, allDistributions);

        // Only the freshly extracted per-layer data is written, so cached entries are not written
        // back again.
        await _dockerCacheHandler.PutData(packagesPerLayer, distributionsPerLayer);

        return _resultBuilderStep.BuildResult(resolvedDockerImages, downloadedLayers, allPackages,
            distributionsByImage);
    }

    /// <summary>
    /// A null dictionary counts as empty. Entries from first come before entries from second, and
    /// the lookup keeps that order within each key, so First() takes the value from first when a
    /// key is in both. For example, {a:1} and {a:2, b:3} give {a:1, b:3}.
    /// </summary>
    private static IDictionary<TKey, TValue> MergeDataFirstWins<TKey, TValue>(IDictionary<TKey, TValue> first,
        IDictionary<TKey, TValue> second)
    {
        first ??= new Dictionary<TKey, TValue>();
        second ??= new Dictionary<TKey, TValue>();

        return first.Concat(second)
            .ToLookup(x => x.Key, x => x.Value)
            .ToDictionary(x => x.Key, g => g.First());
    }

    /// <summary>
    /// Lazily walks every stage and then every layer node, yielding each layer id with no
    /// de-duplication.
    /// </summary>
    private static IEnumerable<string> GetLayersIds(
        IDictionary<ContainerStage, IDictionary<string, LayerNode>> allLayers)
    {
        foreach (var (_, layers) in allLayers)
        {
            foreach (var (_, layerNode) in layers)
            {
                yield return layerNode.LayerId;
            }
        }
    }
}

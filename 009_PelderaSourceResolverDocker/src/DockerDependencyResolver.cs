/*
 * Resolves system packages and distributions for container images found through Dockerfiles or
 * given by name. ResolveContainers wraps Resolve in a tracing span and execution-time collection.
 * Resolve first publishes the Docker options to the shared options provider. When the image
 * resolver feature flag is on, it hands the whole job to the remote client. Otherwise it runs a
 * local pipeline: extract images, list their layers, read cached per-layer data, download the
 * layers, extract packages and distributions, merge them with the cached data, write the new data
 * back to the cache and build the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.DistributionExtractor;
using Peldera.SourceResolver.Docker.ImageExtractor;
using Peldera.SourceResolver.Docker.ImageResolver;
using Peldera.SourceResolver.Docker.LayerDownloader;
using Peldera.SourceResolver.Docker.PackageExtractor;
using Peldera.SourceResolver.Docker.ResultBuilder;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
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
    private readonly IImageResolverClient _imageResolverClient;
    private readonly IScanArguments _scanArguments;
    private readonly ICustomFeatureFlagsEvaluator _customFeatureFlagsEvaluator;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public DockerDependencyResolver(
        IImageExtractorStep imageExtractorStep, 
        IDownloadLayersStep downloadLayersStep,
        IPackageExtractorStep packageExtractorStep, 
        IDistributionExtractorStep distributionExtractorStep,
        IResultBuilderStep resultBuilderStep, 
        IDockerCacheHandler dockerCacheHandler, 
        IExtendedLogger logger,
        IDockerResolveOptionsProvider dockerResolveOptionsProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IImageResolverClient imageResolverClient,
        ICustomFeatureFlagsEvaluator customFeatureFlagsEvaluator, 
        IExecutionTimeCollector executionTimeCollector)
    {
        _distributionExtractorStep = distributionExtractorStep;
        _packageExtractorStep = packageExtractorStep;
        _imageExtractorStep = imageExtractorStep;
        _downloadLayersStep = downloadLayersStep;
        _dockerCacheHandler = dockerCacheHandler;
        _resultBuilderStep = resultBuilderStep;
        _logger = logger;
        _dockerResolveOptionsProvider = dockerResolveOptionsProvider;
        _imageResolverClient = imageResolverClient;
        // Scan arguments are read once here, so the scan and tenant ids used later are the ones
        // present when this resolver is constructed.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _customFeatureFlagsEvaluator = customFeatureFlagsEvaluator;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<ContainerResolutionResult> ResolveContainers(string baseDirectory, ResolveOptions resolveOptions)
    {
        // Timing is recorded under the DependencyResolver name and the base directory, while the
        // span itself is named after ResolveContainers.
        return await _logger.CaptureSpanAsync(nameof(ResolveContainers), () =>
            _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => Resolve(baseDirectory, resolveOptions), 
                nameof(DependencyResolver), 
                baseDirectory, 
                ResolvingModuleType.ResolveOptionAnalyzer.ToString()),
            nameof(DockerDependencyResolver)
        );
    }
    
    private async Task<ContainerResolutionResult> Resolve(string baseDirectory, ResolveOptions resolveOptions)
    {
        // This result is returned unchanged when the options are of another type, so a mismatched
        // call ends without an error.
        var result = new ContainerResolutionResult(null, null);
      
        if (resolveOptions is not DockerResolveOptions dockerResolveOptions)
        {
            _logger.Debug("resolveOptions is not DockerResolveOptions");
            return result;
        }
        
        // The options are stored before either branch below, so steps that read the options
        // provider during this async flow see them.
        _dockerResolveOptionsProvider.SetDockerResolveOptions(dockerResolveOptions);

        // With the flag on, the remote client receives the images, files and settings files as
        // given, and its result is returned as is, skipping the cache and the local download
        // entirely.
        if (_customFeatureFlagsEvaluator.IsImageResolverEnabled())
        {    
            return await _imageResolverClient.Resolve(
                baseDirectory, 
                _scanArguments.ScanId.ToString(), 
                _scanArguments.TenantId,
                dockerResolveOptions.ContainerImages, 
                dockerResolveOptions.ContainerFiles, 
                dockerResolveOptions.SettingsFiles); 
        }
      
        var resolvedDockerImages = _imageExtractorStep.ExtractImages(baseDirectory, dockerResolveOptions.ContainerFiles);

        var allLayers = await _downloadLayersStep.GetLayersFromImages(resolvedDockerImages, baseDirectory, resolveOptions);

        // An empty list is used when there are no layers, so the cache lookup still gets a
        // non-null list; ids are not de-duplicated, so a layer shared by two stages is listed
        // twice.
        var allLayersIds = allLayers.IsNullOrEmpty() ? new List<string>() : GetLayersIds(allLayers);

        // The keys of the cached data are the ids of layers already in cache; they go to the
        // download step and to both extractors, together with the layer lists.
        var dataFromCache = await _dockerCacheHandler.GetData(allLayersIds);
        var layersFromCache = dataFromCache.Keys;
          
        foreach (var layer in layersFromCache.EmptyIfNull())
            _logger.Debug("[CACHE] - Found layer: " + layer);

        var downloadedLayers = await _downloadLayersStep.DownloadLayers(allLayers, layersFromCache,
            baseDirectory);

        var packagesByDownloadedLayers = _packageExtractorStep.ExtractPackages(downloadedLayers, layersFromCache);
        var distributionByDownloadedLayers = _distributionExtractorStep.ExtractDistributions(downloadedLayers, layersFromCache);

        var packagesByLayerFromCache = new Dictionary<string,IEnumerable<SystemPackageDto>>();
        var distributionByLayerFromCache = new Dictionary<string,string>();
        
        // TryAdd keeps the first value for a key and never throws on a repeated one.
        foreach (var (key, value) in dataFromCache)
        {        
            packagesByLayerFromCache.TryAdd(key, value.Packages);
            distributionByLayerFromCache.TryAdd(key, value.Distribution);
        }
        
        // Freshly extracted data is passed first, so where a layer appears both in the cache and
        // in the download results, the fresh value wins.
        var allPackages = MergeDataFirstWins(packagesByDownloadedLayers, packagesByLayerFromCache);
        var distributions = MergeDataFirstWins(distributionByDownloadedLayers, distributionByLayerFromCache);

        var distributionsByImage = _distributionExtractorStep.ExtractDistributionByImage(downloadedLayers, distributions);

        // Only data extracted from downloaded layers is written back; cached entries are not
        // stored again.
        await _dockerCacheHandler.PutData(packagesByDownloadedLayers, distributionByDownloadedLayers);
 
        return _resultBuilderStep.BuildResult(resolvedDockerImages, downloadedLayers, allPackages, distributionsByImage);
    }

    /// <summary>
    /// Concatenates both dictionaries, groups the entries by key in order and keeps each key's
    /// first value, so entries from first override those from second; null inputs count as empty.
    /// Example: first {a:1} and second {a:2, b:3} give {a:1, b:3}.
    /// </summary>
    private static IDictionary<TKey, TValue> MergeDataFirstWins<TKey, TValue>(
        IDictionary<TKey, TValue> first,
        IDictionary<TKey, TValue> second)
    {
        first ??= new Dictionary<TKey, TValue>();
        second ??= new Dictionary<TKey, TValue>();

        return first
            .Concat(second)
            .ToLookup(x => x.Key, x => x.Value)
            .ToDictionary(x => x.Key, g => g.First());
    }
    
    /// <summary>
    /// Flattens the stage-to-layer dictionary into layer ids lazily, in stage order and then layer
    /// order.
    /// </summary>
    private static IEnumerable<string> GetLayersIds(IDictionary<ContainerStage,IDictionary<string,LayerNode>> allLayers)
    {
        foreach (var (_, stageLayers) in allLayers)
        {
            foreach (var (_, layerNode) in stageLayers)
            {
                yield return layerNode.LayerId;
            }
        }
    }
}

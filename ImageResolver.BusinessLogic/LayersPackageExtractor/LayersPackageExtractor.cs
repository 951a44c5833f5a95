/*
 * Combines package and distribution data for the downloaded layers from two sources: fresh
 * extraction, and cached entries keyed by layer id. Freshly extracted values win when both sources
 * hold the same key. Only the freshly extracted data is written back to the cache, after the
 * merge. The merged packages and per-image distributions then go to the result builder.
 */
using ImageResolver.BusinessLogic.Cache;
using ImageResolver.BusinessLogic.DistributionExtractor;
using ImageResolver.BusinessLogic.LayerDownloader;
using ImageResolver.BusinessLogic.PackageExtractor;
using ImageResolver.BusinessLogic.ResultBuilder;
using ImageResolver.Domain;

namespace ImageResolver.BusinessLogic.LayersPackageExtractor;

public class LayersPackageExtractor : ILayersPackageExtractor
{
    private readonly IPackageExtractorStep _packageExtractorStep;
    private readonly IDistributionExtractorStep _distributionExtractorStep;
    private readonly IDockerCacheHandler _dockerCacheHandler;
    private readonly IResultBuilderStep _resultBuilderStep;

    public LayersPackageExtractor(
        IPackageExtractorStep packageExtractorStep,
        IDistributionExtractorStep distributionExtractorStep,
        IDockerCacheHandler dockerCacheHandler,
        IResultBuilderStep resultBuilderStep)
    {
        _packageExtractorStep = packageExtractorStep;
        _distributionExtractorStep = distributionExtractorStep;
        _dockerCacheHandler = dockerCacheHandler;
        _resultBuilderStep = resultBuilderStep;
    }

    public async Task<ContainerResolutionResult> GetPackagesByLayers(
        IDictionary<string, ICollection<LayerDownloader.LayerNode>> downloadedLayers,
        IDictionary<string, DockerCacheDto> dataFromCache,
        IList<ResolvedDockerImage> resolvedDockerImages)
    {
        var layersFromCache = dataFromCache.Keys;
        var extractedPackages = _packageExtractorStep.ExtractPackages(downloadedLayers, layersFromCache);
        var extractedDistributions = _distributionExtractorStep.ExtractDistributions(downloadedLayers, layersFromCache);
        Dictionary<string, IEnumerable<SystemPackageDto>> dataFromCachePackages = new();
        Dictionary<string, string> dataFromCacheDistribution = new();

        // Splits each cached record into separate package and distribution maps, so each can merge
        // with extractor output of the same shape. A repeated layer id keeps its first record.
        foreach (var (layerId, dockerCacheDto) in dataFromCache)
        {
            dataFromCachePackages.TryAdd(layerId, dockerCacheDto.Packages);
            dataFromCacheDistribution.TryAdd(layerId, dockerCacheDto.Distribution);
        }

        var allPackages = MergeDataFirstWins(extractedPackages, dataFromCachePackages);
        var allDistributions = MergeDataFirstWins(extractedDistributions, dataFromCacheDistribution);
        var distributionsByImage = _distributionExtractorStep.ExtractDistributionByImage(downloadedLayers, allDistributions);

        // This is awaited before the result is built, so a failing cache write ends the call
        // without a result. Data that came from the cache is not written again.
        await _dockerCacheHandler.PutData(extractedPackages, extractedDistributions);

        return _resultBuilderStep.BuildResult(resolvedDockerImages,
            downloadedLayers,
            allPackages,
            distributionsByImage);
    }

    /// <summary>
    /// Null inputs count as empty. Concatenating first before second and taking each key's first
    /// value makes first win; for example, {a:1} and {a:2, b:3} give {a:1, b:3}.
    /// </summary>
    private static IDictionary<TKey, TValue> MergeDataFirstWins<TKey, TValue>(
        IDictionary<TKey, TValue>? first,
        IDictionary<TKey, TValue>? second)
        where TKey : notnull
    {
        first ??= new Dictionary<TKey, TValue>();
        second ??= new Dictionary<TKey, TValue>();

        return first
            .Concat(second)
            .ToLookup(x => x.Key, x => x.Value)
            .ToDictionary(x => x.Key, g => g.First());
    }
}

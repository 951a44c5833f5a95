/*
 * Reads and writes per-layer package data in the distributed cache under keys built from the
 * configured prefix plus the layer hash. GetData queries layers one after another and returns only
 * the hits. PutData stores only layers that also have an entry in distributions. Cache exceptions
 * are logged as warnings and never propagate, so a failure degrades to a miss or a skipped write.
 */
using ImageResolver.Domain;
using Peldera.Distributed.Cache;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.BusinessLogic.Cache;

public sealed class DockerCacheHandler : IDockerCacheHandler
{
    private readonly IDockerCacheConfiguration _dockerCacheConfiguration;
    private readonly IDistributedCacheProvider _cacheProvider;
    private readonly IExtendedLogger _logger;
    
    public DockerCacheHandler(IDockerCacheConfiguration dockerCacheConfiguration,
        IDistributedCacheProvider cacheProvider, IExtendedLogger logger)
    {
        _dockerCacheConfiguration = dockerCacheConfiguration;
        _cacheProvider = cacheProvider;
        _logger = logger;
    }

    public async Task<IDictionary<string, DockerCacheDto>> GetData(IEnumerable<string> allExistingLayers)
    {
        var dataFromCache = new Dictionary<string, DockerCacheDto>();

        foreach (var layerHash in allExistingLayers)
        {
            // With prefix "docker:" and hash "abc", the key is "docker:abc".
            var cacheKey = $"{_dockerCacheConfiguration.DockerCacheKeyPrefix}{layerHash}";

            await TryGetData(cacheKey, dataFromCache, layerHash);
        }

        return dataFromCache;
    }

    private async Task TryGetData(string cacheKey, Dictionary<string, DockerCacheDto> dataFromCache, string layerHash)
    {
        try
        {
            var layerInfo = await _cacheProvider.GetValue<DockerCacheDto>(cacheKey);
            // A null value is a miss, so the layer is left out of the result.
            if (layerInfo is null)
            {
                return;
            }
            
            _logger.Debug($"Cache access (GET) for Docker with cache key {cacheKey} was successful.");
            // TryAdd keeps the first result when the input repeats a layer hash.
            dataFromCache.TryAdd(layerHash, layerInfo);
        }
        catch (Exception e)
        {
            _logger.Warning(e.Message, e);
        }
    }

    public async Task PutData(IDictionary<string, IEnumerable<SystemPackageDto>?> packages,
        IDictionary<string, string?> distributions)
    {
        foreach (var (layerHash, layerPackages) in packages)
        {
            // Layers with no distribution key are skipped, while a key present with a null value
            // is still cached.
            if (!distributions.TryGetValue(layerHash, out var distribution))
            {
                continue;
            }
            
            var dataToCache = new DockerCacheDto(layerPackages, distribution);
            var cacheKey = $"{_dockerCacheConfiguration.DockerCacheKeyPrefix}{layerHash}";
            try
            {
                var isSuccessfulCachePut = await _cacheProvider.PutValue(cacheKey, dataToCache,
                    TimeSpan.FromMilliseconds(_dockerCacheConfiguration.DockerCacheExpirationTime));

                // A false result from the provider is not logged.
                if (isSuccessfulCachePut)
                {
                    _logger.Info($"Cache access (PUT) for Docker with cache key {cacheKey} was successful.");
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e.Message, e);
            }
        }
    }
}

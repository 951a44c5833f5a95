/*
 * Reads and writes per-layer package and distribution data in a distributed cache, keyed by a
 * configured prefix plus the layer hash. GetData looks up layers one after another and returns
 * only the hits. PutData stores a layer only when a distribution is also known for it. Exceptions
 * from the cache in either direction are logged as warnings and not rethrown, so a failing cache
 * makes layers look uncached.
 */
using Peldera.Distributed.Cache;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.PackageExtractor;

namespace Peldera.SourceResolver.Docker.Cache;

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
        // Lookups are awaited one at a time; a layer that misses or fails is simply absent from
        // the result.
        foreach (var layerHash in allExistingLayers)
        {
            var cacheKey = _dockerCacheConfiguration.DockerCacheKeyPrefix + layerHash;
            await TryGetData(cacheKey, dataFromCache, layerHash);
        }
        return dataFromCache;
    }
    
    public async Task PutData(IDictionary<string, IEnumerable<SystemPackageDto>> packages,
        IDictionary<string, string> distributions)
    {
        foreach (var (layerHash, systemPackages) in packages)
        {
            // A layer with no distribution entry is not written to the cache.
            if (distributions.TryGetValue(layerHash, out var distribution))
            {
                var cacheData = new DockerCacheDto(systemPackages, distribution);
                var cacheKey = _dockerCacheConfiguration.DockerCacheKeyPrefix + layerHash;
                try
                {
                    // The expiration setting is read as milliseconds; a false result from the
                    // provider is not logged.
                    if (await _cacheProvider.PutValue(cacheKey, cacheData,
                            cacheTimeout: TimeSpan.FromMilliseconds(
                                _dockerCacheConfiguration.DockerCacheExpirationTime)))
                    {
                        _logger.Debug($"Cache access (PUT) for Docker with cache key {cacheKey} was successful.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex.Message, ex);
                }
            }
        }
    }
    
    private async Task TryGetData(string cacheKey, IDictionary<string, DockerCacheDto> dataFromCache, string layerHash)
    {
        try
        {
            // A null result means a cache miss, and nothing is added.
            if (await _cacheProvider.GetValue<DockerCacheDto>(cacheKey) is not { } data)
            {
                return;
            }

            _logger.Debug($"Cache access (GET) for Docker with cache key {cacheKey} was successful.");
            
            // TryAdd keeps the first entry if the same hash appears twice in the input.
            dataFromCache.TryAdd(layerHash, data);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex.Message, ex);
        }
    }
}

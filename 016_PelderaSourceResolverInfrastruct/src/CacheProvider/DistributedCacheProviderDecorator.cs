using Peldera.Distributed.Cache;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.CacheProvider;

/// <summary>
/// Passes calls through only when the scan enables caching and a provider exists; otherwise reads
/// miss and writes report false.
/// </summary>
public sealed class DistributedCacheProviderDecorator : IDistributedCacheProvider
{
    private readonly IDistributedCacheProvider? _cacheProvider;
    private readonly bool _useCache;

    /// <summary>
    /// Parameterless form that permanently disables caching.
    /// </summary>
    public DistributedCacheProviderDecorator()
    {
        _useCache = false;
        _cacheProvider = null;
    }

    public DistributedCacheProviderDecorator(IScanArgumentsProvider scanArgumentsProvider, IDistributedCacheProvider? cacheProvider)
    {
        // Captured once at construction, so toggling EnableCache later has no effect on this
        // instance.
        _useCache = scanArgumentsProvider.GetScanArguments().EnableCache && cacheProvider != null;
        _cacheProvider = cacheProvider;
    }

    /// <summary>
    /// Gets a cached value. If the key has expired the cached value will not be returned.
    /// </summary>
    /// <typeparam name="T">The type to return.</typeparam>
    /// <param name="key">The cache key to return the value from.</param>
    /// <param name="keyExpirationTime">The key expiration time to use.</param>
    /// <returns>An instance of <typeparamref name="T"/> or null if no key matched.</returns>
    public Task<T?> GetValue<T>(string key, TimeSpan? keyExpirationTime = null)
    {
        if (!_useCache || _cacheProvider is null)
        {
            // A disabled cache looks the same as a miss to callers.
            return Task.FromResult(default(T));
        }

        return _cacheProvider.GetValue<T>(key, keyExpirationTime);
    }

    /// <summary>
    /// Put a value into the cache.
    /// </summary>
    /// <typeparam name="T">The type of the value to cache.</typeparam>
    /// <param name="key">The cache key to return the value from.</param>
    /// <param name="value">The value to cache.</param>
    /// <param name="keyExpirationTime">The expiration time for the key.</param>
    /// <returns>A <code>Task[bool]</code> indicating if the cache update was successful.</returns>
    public Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime)
    {
        if (!_useCache || _cacheProvider is null)
        {
            // False here means caching is off, not that the store failed.
            return Task.FromResult(false);
        }

        return _cacheProvider.PutValue(key, value, keyExpirationTime);
    }

    /// <summary>
    /// Removes a key from the cache.
    /// </summary>
    /// <param name="key">The cache key to remove.</param>
    /// <returns>A <code>Task[bool]</code> indicating if the removal was successful.</returns>
    public Task<bool> RemoveKey(string key)
    {
        if (!_useCache || _cacheProvider is null)
        {
            return Task.FromResult(false);
        }

        return _cacheProvider.RemoveKey(key);
    }
}

/*
 * Wraps an optional distributed cache provider so callers can use caching when none is configured.
 * With no inner provider, reads return default(T), writes and removals return false, and nothing
 * is stored. Otherwise each call passes straight through to the inner provider.
 */
using Peldera.Distributed.Cache;

namespace ImageResolver.BusinessLogic.Cache;

public sealed class DistributedCacheProviderDecorator : IDistributedCacheProvider
{
    private readonly IDistributedCacheProvider? _cacheProvider;

    /// <summary>
    /// The parameterless constructor produces the no-cache behaviour.
    /// </summary>
    public DistributedCacheProviderDecorator() : this(null)
    {
    }

    public DistributedCacheProviderDecorator(IDistributedCacheProvider? cacheProvider)
    {
        _cacheProvider = cacheProvider;
    }

    public Task<T?> GetValue<T>(string key, TimeSpan? keyExpirationTime = default)
    {
        if (_cacheProvider == null)
        {
            return Task.FromResult(default(T));
        }
        
        return _cacheProvider.GetValue<T>(key, keyExpirationTime);
    }

    public Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime)
    {
        if (_cacheProvider == null)
        {
            return Task.FromResult(false);
        }
        
        return _cacheProvider.PutValue(key, value, keyExpirationTime);
    }

    public Task<bool> RemoveKey(string key)
    {
        if (_cacheProvider == null)
        {
            return Task.FromResult(false);
        }
        
        return _cacheProvider.RemoveKey(key);
    }
}

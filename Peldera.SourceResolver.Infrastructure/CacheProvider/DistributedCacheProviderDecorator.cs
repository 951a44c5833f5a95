/*
 * Null-object wrapper around an optional distributed cache. With an inner provider, every call is
 * forwarded unchanged. Without one, reads return default(T), writes and removals return false, and
 * nothing is stored.
 */
using Peldera.Distributed.Cache;
using System;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.CacheProvider;

public sealed class DistributedCacheProviderDecorator : IDistributedCacheProvider
{
    private readonly IDistributedCacheProvider _cacheProvider;

    /// <summary>
    /// The parameterless constructor builds the no-op form, so callers always see a cache miss:
    /// null for reference types, 0 for ints.
    /// </summary>
    public DistributedCacheProviderDecorator() : this(null)
    {
    }

    public DistributedCacheProviderDecorator(IDistributedCacheProvider cacheProvider)
    {
        _cacheProvider = cacheProvider;
    }

    public Task<T> GetValue<T>(string key, TimeSpan? keyExpirationTime = null)
    {
        return _cacheProvider is null ? Task.FromResult(default(T)) : _cacheProvider.GetValue<T>(key, keyExpirationTime);
    }

    public Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime)
    {
        return _cacheProvider is null ? Task.FromResult(false) : _cacheProvider.PutValue(key, value, keyExpirationTime);
    }

    public Task<bool> RemoveKey(string key)
    {
        return _cacheProvider is null ? Task.FromResult(false) : _cacheProvider.RemoveKey(key);
    }
}

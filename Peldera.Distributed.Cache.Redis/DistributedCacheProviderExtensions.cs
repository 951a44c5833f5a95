using System;
using System.Threading.Tasks;

namespace Peldera.Distributed.Cache.Redis;

public static class DistributedCacheProviderExtensions
{
    /// <summary>
    /// Puts a value to the distributed cache with an expiration time in seconds.
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    /// <param name="cacheProvider">Distributed cache provider</param>
    /// <param name="key">The key to the value</param>
    /// <param name="value">The new value</param>
    /// <param name="keyExpirationTimeInSeconds">Expiration time of the key in seconds</param>
    /// <returns>Status</returns>
    public static Task<bool> PutSeconds<T>(
        this IDistributedCacheProvider cacheProvider,
        string key,
        T value,
        int keyExpirationTimeInSeconds)
    {
        return cacheProvider.PutValue(key, value, TimeSpan.FromSeconds(keyExpirationTimeInSeconds));
    }

    /// <summary>
    /// Puts a value to the distributed cache with an expiration time in milliseconds.
    /// </summary>
    /// <param name="cacheProvider">Distributed cache provider</param>
    /// <param name="key">The key to the value</param>
    /// <param name="value">The new value</param>
    /// <param name="keyExpirationTimeInMilliseconds">Expiration time of the key in milliseconds</param>
    /// <typeparam name="T">Value type</typeparam>
    /// <returns>Status</returns>
    public static async Task<bool> PutMilliseconds<T>(
        this IDistributedCacheProvider cacheProvider,
        string key,
        T value,
        int keyExpirationTimeInMilliseconds)
    {
        return await cacheProvider.PutValue(key, value, TimeSpan.FromMilliseconds(keyExpirationTimeInMilliseconds));
    }

    /// <summary>
    /// Puts a value to the distributed cache or gets an existing one.
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    /// <param name="cacheProvider">Distributed cache provider</param>
    /// <param name="key">Cache item key</param>
    /// <param name="creator">Function to create a new value</param>
    /// <param name="keyExpirationTime">The expiration time for the cache item</param>
    /// <returns>Value</returns>
    public static async Task<T?> PutOrGetValue<T>(
        this IDistributedCacheProvider cacheProvider,
        string key,
        Func<T> creator,
        TimeSpan keyExpirationTime)
    {
        var existingValue = await cacheProvider.GetValue<T>(key);
        if (!Equals(existingValue, default(T)))
        {
            return existingValue;
        }

        T? valueToStore = creator();
        await cacheProvider.PutValue(key, valueToStore, keyExpirationTime);

        return valueToStore;
    }

    /// <summary>
    /// Puts a value to the collection based on the passed creator.
    /// </summary>
    /// <typeparam name="T">Value type</typeparam>
    /// <param name="cacheProvider">Distributed cache provider</param>
    /// <param name="key">Cache item key</param>
    /// <param name="creator">Function to create a new value</param>
    /// <param name="keyExpirationTime">The expiration time for the cache item</param>
    /// <returns>Value</returns>
    public static async Task<T?> PutValue<T>(
        this IDistributedCacheProvider cacheProvider,
        string key,
        Func<T> creator,
        TimeSpan keyExpirationTime)
    {
        T? valueToStore = creator();
        await cacheProvider.PutValue(key, valueToStore, keyExpirationTime);

        return valueToStore;
    }
}

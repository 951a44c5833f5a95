namespace Peldera.Distributed.Cache;

/// <summary>
/// Key/value cache shared between workers; the CLI runs without one (see DistributedCacheProviderDecorator).
/// </summary>
public interface IDistributedCacheProvider
{
    Task<T> GetValue<T>(string key, TimeSpan? keyExpirationTime = null);

    Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime);

    Task<bool> RemoveKey(string key);
}

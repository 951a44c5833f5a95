/*
 * Adapts IDistributedCacheProvider to Microsoft's IDistributedCache interface, storing raw byte
 * arrays. Each synchronous method blocks on its async counterpart. Each async method validates the
 * key and checks for cancellation before calling the provider, and the token is not passed on
 * further. GetExpiration turns the entry options into the single TimeSpan the provider accepts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;

namespace Peldera.Distributed.Cache.Redis;

/// <summary>
/// Peldera distributed cache provider implementation of Microsoft.Extensions.Caching.Distributed.IDistributedCache
/// </summary>
public class MicrosoftDistributedCache : IDistributedCache
{
    private readonly IDistributedCacheProvider _cacheProvider;
    private readonly TimeSpan _defaultExpiration;

    /// <summary>
    /// Ctor requiring a IDistributedCacheProvider with a default expiration of 20 minutes.
    /// </summary>
    /// <param name="cacheProvider">The distributed cache provider.</param>
    /// <param name="defaultExpiration">The expiration used when no entry options are given.</param>
    public MicrosoftDistributedCache(
        IDistributedCacheProvider cacheProvider,
        TimeSpan? defaultExpiration = null)
    {
        // The constructor throws at once on a null provider, so later calls can use it without
        // checking.
        _cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
        // Used when options are null or set no expiration, for example 20 minutes when no value is
        // passed.
        _defaultExpiration = defaultExpiration ?? TimeSpan.FromMinutes(20);
    }

    /// <inheritdoc />
    public byte[]? Get(string key)
    {
        // Blocks the calling thread with GetAwaiter().GetResult(), which rethrows the original
        // exception rather than an AggregateException.
        return GetAsync(key, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public async Task<byte[]?> GetAsync(string key, CancellationToken token = new())
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        token.ThrowIfCancellationRequested();

        // Returns null when the key is missing, because the provider returns default for byte[].
        var cachedBytes = await _cacheProvider.GetValue<byte[]>(key);
        return cachedBytes;
    }

    /// <inheritdoc />
    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
    {
        SetAsync(key, value, options, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public async Task SetAsync(
        string key,
        byte[] value,
        DistributedCacheEntryOptions options,
        CancellationToken token = new())
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        token.ThrowIfCancellationRequested();

        // The expiration is computed before the write, so an absolute expiration already in the
        // past throws and nothing is stored.
        var expiration = GetExpiration(options);
        await _cacheProvider.PutValue(key, value, expiration);
    }

    /// <inheritdoc />
    public void Refresh(string key)
    {
        RefreshAsync(key, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public async Task RefreshAsync(string key, CancellationToken token = default)
    {
        // The refresh reads the key without passing an expiration, so the provider leaves the
        // entry's TTL unchanged.
        ArgumentException.ThrowIfNullOrEmpty(key);
        token.ThrowIfCancellationRequested();

        // Refresh by getting the value, keeping the entry's own expiration
        await _cacheProvider.GetValue<byte[]>(key);
    }

    /// <inheritdoc />
    public void Remove(string key)
    {
        RemoveAsync(key, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public async Task RemoveAsync(string key, CancellationToken token = new())
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        token.ThrowIfCancellationRequested();

        await _cacheProvider.RemoveKey(key);
    }

    /// <summary>
    /// Precedence is absolute, then relative-to-now, then sliding, then the default, and only the
    /// first one set is used. For example, an AbsoluteExpiration 10 minutes ahead yields a TTL of
    /// about 10 minutes, even if SlidingExpiration is also set.
    /// </summary>
    private TimeSpan GetExpiration(DistributedCacheEntryOptions? options)
    {
        if (options == null)
        {
            return _defaultExpiration;
        }

        // Check for absolute expiration
        if (options.AbsoluteExpiration != null)
        {
            var absoluteExpiration = options.AbsoluteExpiration.Value;
            var now = DateTimeOffset.UtcNow;
            if (absoluteExpiration <= now)
            {
                throw new ArgumentException("Absolute expiration must be in the future", nameof(options));
            }

            return absoluteExpiration - now;
        }

        // Check for relative expiration
        if (options.AbsoluteExpirationRelativeToNow != null)
        {
            return options.AbsoluteExpirationRelativeToNow.Value;
        }

        // Check for sliding expiration
        if (options.SlidingExpiration != null)
        {
            // A sliding expiration is stored as a fixed TTL. Reads through this adapter do not
            // extend it.
            return options.SlidingExpiration.Value;
        }

        // Default to configured expiration
        return _defaultExpiration;
    }
}

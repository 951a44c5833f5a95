/*
 * Stores and reads typed values in Redis under keys prefixed with the service name. On a write,
 * the value is serialized and handed to the deferred payload provider, which may keep it inline or
 * place it in storage. The result is wrapped in a RedisCacheObject envelope that is itself
 * serialized and set with a TTL capped by configuration. Reads reverse this: they fetch the
 * envelope, optionally renew the TTL, resolve the payload and deserialize it. Every Redis command
 * runs inside a shared jittered retry policy built from configuration.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Peldera.Distributed.Cache.Redis.Configuration;
using Peldera.Distributed.Redis.Storage;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.Distributed.Serialization;
using Peldera.Distributed.Redis.Common;
using Peldera.Distributed.Cache.Redis.Db;

using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Retry;

using StackExchange.Redis;

namespace Peldera.Distributed.Cache.Redis;

/// <summary>
/// It represents a cache provider implementation that uses Redis.
/// </summary>
public class RedisCacheProvider : IDistributedCacheProvider
{
    private readonly IRedisCacheConfiguration _configuration;
    private readonly IDeferredPayloadProvider _deferredPayloadProvider;
    private readonly IExtendedLogger _logger;
    private readonly IRedisCacheDatabaseProvider _redisDatabaseProvider;
    /// <summary>
    /// Built once per instance and shared by all operations. Any exception thrown by a wrapped
    /// command triggers a retry.
    /// </summary>
    private readonly AsyncRetryPolicy _retryPolicy;
    private readonly IDistributedSerializer _distributedSerializer;

    /// <summary>
    /// Constructs a <see cref="RedisCacheProvider"/> instance.
    /// </summary>
    /// <param name="configuration">The Redis cache configuration implementation that was registered in the container.</param>
    /// <param name="deferredPayloadProvider">The deferred payload provider.</param>
    /// <param name="logger">Logging instance.</param>
    /// <param name="databaseProvider">The Redis cache database provider.</param>
    /// <param name="distributedSerializer">The serializer used for cached values.</param>
    public RedisCacheProvider(
        IRedisCacheConfiguration configuration,
        IDeferredPayloadProvider deferredPayloadProvider,
        IExtendedLogger logger,
        IRedisCacheDatabaseProvider databaseProvider,
        [FromKeyedServices("Cache")] IDistributedSerializer distributedSerializer
    )
    {
        _configuration = configuration;
        _deferredPayloadProvider = deferredPayloadProvider;
        _logger = logger;
        _redisDatabaseProvider = databaseProvider;
        // This depends on _configuration, which must already be assigned above.
        _retryPolicy = CreateRetryPolicy();
        _distributedSerializer = distributedSerializer;
    }

    /// <inheritdoc />
    public async Task<T?> GetValue<T>(string key, TimeSpan? keyExpirationTime = null)
    {
        var serviceName = _configuration.ServiceName;
        IDatabase? redisDb = null;
        try
        {
            redisDb = _redisDatabaseProvider.GetDatabase();
            // For example, ServiceName "orders" and key "42" give the Redis key "orders:42".
            var formattedKey = FormatCacheKey(key, serviceName);

            var redisCacheValue = await _retryPolicy!.ExecuteAsync(async () =>
            {
                return await GetValueInternal(redisDb, formattedKey, keyExpirationTime);
            });

            // A missing key returns default(T), so a stored default value cannot be told apart
            // from a miss.
            if (!redisCacheValue.HasValue)
            {
                return default;
            }

            var redisCacheObject = _distributedSerializer.Deserialize<RedisCacheObject>(redisCacheValue!);

            if (redisCacheObject == null)
            {
                return default;
            }

            // The envelope's payload may be inline or a reference. The deferred payload provider
            // returns the actual serialized value in either case.
            var payload = await _deferredPayloadProvider.GetPayload(redisCacheObject);

            return !string.IsNullOrEmpty(payload)
                ? _distributedSerializer.Deserialize<T>(payload)
                : default;
        }
        catch (RedisConnectionException ex)
        {
            // Connection failures are logged and reported as a miss, and the key is left
            // untouched.
            _logger.Error("Failed to connect to redis!", ex, new { ex.FailureType });

            return default;
        }
        catch (Exception ex)
        {
            _logger.Error("Error occurred while retrieving data from a specific key", ex, new { key });
            // Any other failure, such as a payload that cannot be deserialized, deletes the key
            // synchronously so the next read is a clean miss.
            redisDb?.KeyDelete(FormatCacheKey(key, serviceName));

            return default;
        }
    }

    /// <inheritdoc />
    public async Task<bool> PutValue<T>(string key, T value, TimeSpan keyExpirationTime)
    {
        var serviceName = _configuration.ServiceName;
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();
            var formattedKey = FormatCacheKey(key, serviceName);
            var valueAsString = _distributedSerializer.Serialize(value);
            var payloadSizeInBytes = valueAsString.SizeInBytes();

            // For example, with a maximum of 60000 ms, a requested 5-minute TTL is cut to 1
            // minute, while shorter TTLs pass unchanged.
            keyExpirationTime = keyExpirationTime > TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                ? TimeSpan.FromMilliseconds(_configuration.MaximumAllowedExpirationTimeInMs)
                : keyExpirationTime;

            // The payload size is measured on the serialized value before it is deferred, so the
            // metric and the envelope record the original size.
            var deferredPayload = await _deferredPayloadProvider.CreateDeferredPayload(
                keyPrefix: serviceName,
                payload: valueAsString
            );

            var redisValue = _distributedSerializer.Serialize(
                new RedisCacheObject
                {
                    Payload = deferredPayload.Payload,
                    IsInStorage = deferredPayload.IsInStorage,
                    PayloadSize = payloadSizeInBytes
                }
            );

            var result = await _retryPolicy!.ExecuteAsync(async () =>
            {
                return await redisDb!.StringSetAsync(formattedKey, redisValue, keyExpirationTime);
            });

            _logger.BuildMetric("RedisCacheStoredValue")
                .WithDimension("inStorage", deferredPayload.IsInStorage.ToString())
                .WithBytesValue(payloadSizeInBytes)
                .Send();

            return result;
        }
        catch (RedisConnectionException ex)
        {
            _logger.Error("Failed to connect to redis", ex, new { ex.FailureType });
            // Unlike reads, write failures are logged and rethrown to the caller.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error("Error storing data for a specific key", ex, new { key });
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<bool> RemoveKey(string key)
    {
        try
        {
            var redisDb = _redisDatabaseProvider.GetDatabase();
            var formattedKey = FormatCacheKey(key, _configuration.ServiceName);

            var result = await _retryPolicy!.ExecuteAsync(async () =>
            {
                return await redisDb.KeyDeleteAsync(formattedKey);
            });

            return result;
        }
        catch (Exception ex)
        {
            // Failures here are logged as a warning and reported as false, so callers cannot tell
            // an error from a key that did not exist.
            _logger.Warning("Error removing a specific key", ex);

            return false;
        }
    }

    private static string FormatCacheKey(string key, string serviceName) => $"{serviceName}:{key}";

    private async Task<RedisValue> GetValueInternal(
        IDatabase redisDb,
        string formattedKey,
        TimeSpan? keyExpirationTime)
    {
        // PreferReplica lets the read go to a replica, so a value written moments earlier may not
        // be visible yet.
        var redisCacheValue = await redisDb.StringGetAsync(formattedKey, flags: CommandFlags.PreferReplica);

        if (!redisCacheValue.HasValue)
        {
            return default;
        }

        if (keyExpirationTime.HasValue)
        {
            // Renews the TTL only when the key was found. FireAndForget means the server reply is
            // not awaited, so a failed expire is not reported.
            await redisDb.KeyExpireAsync(formattedKey, keyExpirationTime, CommandFlags.FireAndForget);
        }

        return redisCacheValue;
    }

    private AsyncRetryPolicy CreateRetryPolicy()
    {
        // The median first delay is given in seconds, and the sequence holds
        // RedisCommandNumberOfRetries jittered delays that grow from there.
        var delay = Backoff.DecorrelatedJitterBackoffV2(
            medianFirstRetryDelay: TimeSpan.FromSeconds(_configuration.RedisCommandMinRetryInterval),
            retryCount: _configuration.RedisCommandNumberOfRetries);

        return Policy.Handle<Exception>()
            .WaitAndRetryAsync(delay);
    }
}

/*
 * Builds the Redis connection used by the cache and hands out databases from it. The constructor
 * first looks for a multiplexer registered in DI under a "cache" key. If it finds one, it uses it
 * as is and skips configuration entirely. Otherwise it turns the configuration into
 * StackExchange.Redis ConfigurationOptions, including TLS validation callbacks that can pin a
 * certificate by thumbprint and supply a client certificate. It then connects through the injected
 * provider and subscribes logging handlers. Certificates are decoded from Base64 on first use and
 * cached per instance, and Dispose closes the multiplexer only when this class created it.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.DependencyInjection;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Distributed.Cache.Redis.Configuration;

using StackExchange.Redis;
using Peldera.Distributed.Redis.Db;

namespace Peldera.Distributed.Cache.Redis.Db;

/// <summary>
/// It represents the cache redis database provider.
/// </summary>
public class RedisCacheDatabaseProvider : IRedisCacheDatabaseProvider, IDisposable
{
    /// <inheritdoc/>
    public IConnectionMultiplexer ConnectionMultiplexer => _connectionMultiplexerHolder!.Value;

    /// <summary>
    /// Stays null only if the constructor throws, because both constructor paths assign it. The
    /// ConnectionMultiplexer property dereferences it without a check.
    /// </summary>
    private Lazy<IConnectionMultiplexer>? _connectionMultiplexerHolder;
    /// <summary>
    /// Set to true only after a successful Connect, so a multiplexer taken from DI is never
    /// disposed here.
    /// </summary>
    private bool _ownsConnectionMultiplexer;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// The lock is static, so certificate loading is serialized across every provider instance, not
    /// just this one.
    /// </summary>
    private static readonly object CertificateCreationLocker = new object();
    private X509Certificate2? _sslCertificate;
    private X509Certificate2? _sslLocalCertificate;

    /// <summary>
    /// It creates an instance of <see cref="RedisCacheDatabaseProvider"/>.
    /// </summary>
    /// <param name="redisConfiguration">The redis configuration.</param>
    /// <param name="connectionMultiplexerProvider">Provider that creates the connection multiplexer.</param>
    /// <param name="logger">Logging interface.</param>
    /// <param name="serviceProvider">ServiceProvider for resolving keyed services.</param>
    /// <exception cref="NotSupportedException">It is thrown if a specific retry policy type is not supported.</exception>
    public RedisCacheDatabaseProvider(
        IRedisCacheConfiguration redisConfiguration,
        IConnectionMultiplexerProvider connectionMultiplexerProvider,
        IExtendedLogger logger,
        IKeyedServiceProvider serviceProvider)
    {
        _logger = logger;

        // Try to resolve a keyed IConnectionMultiplexer from DI
        IConnectionMultiplexer? connectionFromDi = null;

        // Tries the keys "CACHE", "Cache" and "cache" in that order, and the first non-null result
        // wins.
        connectionFromDi = serviceProvider.GetKeyedService<IConnectionMultiplexer>("CACHE") ??
                           serviceProvider.GetKeyedService<IConnectionMultiplexer>("Cache") ??
                           serviceProvider.GetKeyedService<IConnectionMultiplexer>("cache");

        // If a multiplexer was found in DI, use it and skip configuration-based creation
        if (connectionFromDi != null)
        {
            // Wrapping the existing instance in a Lazy gives both paths the same access route
            // through ConnectionMultiplexer. Returning early leaves _ownsConnectionMultiplexer
            // false.
            _connectionMultiplexerHolder = new Lazy<IConnectionMultiplexer>(connectionFromDi);
            return;
        }

        // Otherwise, require configuration and build a multiplexer via provider
        ArgumentNullException.ThrowIfNull(redisConfiguration);
        // The addresses are required only on this path, because a DI-supplied multiplexer needs no
        // configuration.
        ArgumentException.ThrowIfNullOrWhiteSpace(redisConfiguration.RedisCacheAddresses);
        ArgumentNullException.ThrowIfNull(connectionMultiplexerProvider);

        // Parse accepts a StackExchange.Redis configuration string. The settings below override
        // any matching values it contained, but only when they are set.
        var options = ConfigurationOptions.Parse(redisConfiguration.RedisCacheAddresses);

        if (!string.IsNullOrEmpty(redisConfiguration.RedisCacheUser))
        {
            options.User = redisConfiguration.RedisCacheUser;
        }

        if (!string.IsNullOrEmpty(redisConfiguration.RedisCachePassword))
        {
            options.Password = redisConfiguration.RedisCachePassword;
        }

        // A zero or negative value keeps the library default rather than overwriting it.
        if (redisConfiguration.RedisCacheConnectTimeout > 0)
        {
            options.ConnectTimeout = redisConfiguration.RedisCacheConnectTimeout;
        }

        if (redisConfiguration.RedisCacheCommandsTimeout > 0)
        {
            options.SyncTimeout = redisConfiguration.RedisCacheCommandsTimeout;
        }

        if (!string.IsNullOrEmpty(redisConfiguration.RedisCacheConnectionRetryPolicyType))
        {
            // An unrecognised policy name makes ResolveRetryPolicy throw NotSupportedException, so
            // the constructor fails before any connection attempt.
            options.ReconnectRetryPolicy = ResolveRetryPolicy(redisConfiguration);
        }

        if (!string.IsNullOrEmpty(redisConfiguration.RedisCacheSslHost))
        {
            options.SslHost = redisConfiguration.RedisCacheSslHost;
        }

        options.AbortOnConnectFail = redisConfiguration.RedisCacheAbortOnConnectFail;
        options.Ssl = redisConfiguration.RedisCacheSslEnabled;

        var sslClientAuthenticationOptions = new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = redisConfiguration.RedisCacheEnabledSslProtocols,
            CertificateRevocationCheckMode = redisConfiguration.RedisCacheCertificateRevocationCheckMode,
            RemoteCertificateValidationCallback = (_, certificate, chain, sslPolicyErrors) =>
            {
                // Operator precedence reads this as "no errors, or (skip validation and not
                // debugging)". Skipping with debugging on still falls through to the warning below
                // before it is accepted.
                if (sslPolicyErrors == SslPolicyErrors.None || redisConfiguration.RedisCacheSslSkipValidation
                    && !redisConfiguration.RedisCacheDebugSslIssues)
                {
                    return true;
                }

                _logger.Warning(
                    "Redis (cache) SSL certificate validation issues occurred.",
                    null,
                    new
                    {
                        SslPolicyErrors = sslPolicyErrors.ToString(),
                        CertificateIssuer = certificate?.ToString() ?? "<null>",
                        ChainIssuer = certificate?.Issuer ?? "<null>",
                        Subject = certificate?.Subject ?? "<null>",
                        options.SslHost
                    });

                if (redisConfiguration.RedisCacheSslSkipValidation)
                {
                    return true;
                }

                // If execution reaches this point, skip-validation is false, so having no pinned
                // certificate means the certificate is rejected.
                if (string.IsNullOrEmpty(redisConfiguration.RedisCacheSslCertificate))
                {
                    return redisConfiguration.RedisCacheSslSkipValidation;
                }

                _logger.Debug("Validating Redis (cache) certificate by thumbprint");
                var sslCertificate = GetCertificate(redisConfiguration);
                // The certificate passes when any element of the presented chain, leaf or issuer,
                // has the same thumbprint as the configured certificate.
                var result = chain.ChainElements.Any(x => x.Certificate.Thumbprint == sslCertificate.Thumbprint);

                if (!result)
                {
                    _logger.Error(
                        "Redis (cache) certificate validation by thumbprint failed. Certificate thumbprint does not match.",
                        null,
                        new { sslCertificate.Thumbprint });
                }

                return result;
            }
        };

        if (!string.IsNullOrEmpty(redisConfiguration.RedisCacheSslLocalCertificate))
        {
            // Registered only when a local certificate is configured. It ignores every argument
            // the TLS stack passes and returns the same cached client certificate each time.
            sslClientAuthenticationOptions.LocalCertificateSelectionCallback = (
                _,
                _,
                _,
                _,
                _
            ) =>
            {
                if (!string.IsNullOrEmpty(redisConfiguration.RedisCacheSslLocalCertificate))
                {
                    _logger.Debug("Get Redis (cache) local certificate");

                    return GetLocalCertificate(redisConfiguration)!;
                }

                throw new Exception("Could not get Redis (cache) local certificate");
            };
        }

        // Every connection gets the same options instance, whatever endpoint is passed in.
        options.SslClientAuthenticationOptions = _ => sslClientAuthenticationOptions;

        try
        {
            _connectionMultiplexerHolder = connectionMultiplexerProvider.Connect(options);
            _ownsConnectionMultiplexer = true;

            // Reading ConnectionMultiplexer evaluates the lazy holder here. A
            // RedisConnectionException raised while creating it is therefore caught and logged
            // below.
            ConnectionMultiplexer.ConnectionFailed += ConnectionFailedHandle;
            ConnectionMultiplexer.ErrorMessage += ErrorMessagePrint;
        }
        catch (RedisConnectionException ex)
        {
            _logger.Error("Redis (cache) connection exception ", ex, new { ex.Message, ex.FailureType });
            throw;
        }
    }

    /// <inheritdoc/>
    public IDatabase GetDatabase(int db = -1, Object? asyncState = null)
    {
        // A db value of -1 selects the default database configured for the connection.
        return ConnectionMultiplexer.GetDatabase(db, asyncState);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_ownsConnectionMultiplexer)
        {
            ConnectionMultiplexer.Dispose();
        }
    }

    /// <summary>
    /// Double-checked loading: the outer null test avoids the lock once the certificate is cached,
    /// and ??= inside the lock keeps two threads from both loading it. Convert.FromBase64String
    /// throws if the configured value is not valid Base64.
    /// </summary>
    private X509Certificate2 GetCertificate(IRedisCacheConfiguration redisConfiguration)
    {
        if (_sslCertificate == null)
        {
            lock (CertificateCreationLocker)
            {
                _sslCertificate ??= X509CertificateLoader.LoadCertificate(Convert.FromBase64String(redisConfiguration.RedisCacheSslCertificate));
            }
        }

        return _sslCertificate;
    }

    /// <summary>
    /// Uses the same double-checked pattern and shared lock as GetCertificate, for the client
    /// certificate.
    /// </summary>
    private X509Certificate2? GetLocalCertificate(IRedisCacheConfiguration redisConfiguration)
    {
        if (_sslLocalCertificate == null)
        {
            lock (CertificateCreationLocker)
            {
                _sslLocalCertificate ??= X509CertificateLoader.LoadCertificate(Convert.FromBase64String(redisConfiguration.RedisCacheSslLocalCertificate!));
            }
        }

        return _sslLocalCertificate;
    }

    /// <summary>
    /// Matching is case-insensitive. For example, "Linear" becomes LinearRetry and "EXPONENTIAL"
    /// becomes ExponentialRetry, both using RedisCacheConnectionRetryTimeInMs as the base interval.
    /// </summary>
    private static IReconnectRetryPolicy ResolveRetryPolicy(IRedisCacheConfiguration redisConfiguration)
    {
        return redisConfiguration.RedisCacheConnectionRetryPolicyType.ToLower() switch
        {
            "exponential" => new ExponentialRetry(redisConfiguration.RedisCacheConnectionRetryTimeInMs),
            "linear" => new LinearRetry(redisConfiguration.RedisCacheConnectionRetryTimeInMs),
            _ => throw new NotSupportedException($"{redisConfiguration.RedisCacheConnectionRetryPolicyType} is not supported")
        };
    }

    /// <summary>
    /// Logs the server error with its endpoint, then throws it from inside the multiplexer's event
    /// callback.
    /// </summary>
    private void ErrorMessagePrint(object? sender, RedisErrorEventArgs e)
    {
        var exception = new Exception($"{e.Message}; {e.EndPoint}");
        _logger.Error("Redis (cache) Exception", exception, new { e.Message, e.EndPoint });

        throw exception;
    }

    private void ConnectionFailedHandle(object? sender, ConnectionFailedEventArgs e)
    {
        var additionalData = new { EndPoint = e.EndPoint, FailureType = e.FailureType };

        _logger.Error("Failed to connect to Redis (cache)", e.Exception, additionalData);

        // Rethrows the failure's own exception when there is one; otherwise it throws a generic
        // exception with the same message.
        throw e.Exception ?? new Exception("Failed to connect to Redis (cache)");
    }
}

using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Peldera.Distributed.Cache.Redis.Configuration;

/// <summary>
/// It represents a Redis cache configuration.
/// </summary>
public class RedisCacheConfiguration : IRedisCacheConfiguration
{
    /// <inheritdoc />
    public bool RedisCacheUseStreamsConfiguration { get; init; }

    /// <inheritdoc />
    public string ServiceName { get; init; } = null!;

    /// <inheritdoc />
    public long MaximumAllowedExpirationTimeInMs { get; init; }

    /// <inheritdoc />
    public string RedisCacheAddresses { get; init; } = null!;

    /// <inheritdoc />
    public string? RedisCacheUser { get; init; }

    /// <inheritdoc />
    public string? RedisCachePassword { get; init; }

    /// <inheritdoc />
    public bool RedisCacheAbortOnConnectFail { get; init; }

    /// <inheritdoc />
    public bool RedisCacheSslEnabled { get; init; }

    /// <inheritdoc />
    public bool RedisCacheDebugSslIssues { get; init; }

    /// <inheritdoc />
    public bool RedisCacheSslSkipValidation { get; init; }

    /// <inheritdoc />
    public string? RedisCacheSslHost { get; init; }

    /// <inheritdoc />
    public string? RedisCacheSslCertificate { get; init; }

    /// <inheritdoc />
    public string? RedisCacheSslLocalCertificate { get; init; }

    /// <inheritdoc />
    public SslProtocols RedisCacheEnabledSslProtocols { get; init; }

    /// <inheritdoc />
    public X509RevocationMode RedisCacheCertificateRevocationCheckMode { get; init; }

    /// <inheritdoc />
    public int RedisCacheConnectionRetryTimeInMs { get; init; }

    /// <inheritdoc />
    public string RedisCacheConnectionRetryPolicyType { get; init; } = null!;

    /// <inheritdoc />
    public int RedisCacheConnectTimeout { get; init; }

    /// <inheritdoc />
    public int RedisCacheCommandsTimeout { get; init; }

    /// <inheritdoc />
    public int RedisCommandNumberOfRetries { get; init; }

    /// <inheritdoc />
    public int RedisCommandMinRetryInterval { get; init; }

    /// <inheritdoc />
    public SerializerType RedisSerializerType { get; init; } = SerializerType.Default;
}

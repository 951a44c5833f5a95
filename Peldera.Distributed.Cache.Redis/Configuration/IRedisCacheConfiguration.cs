/*
 * Declares the read-only settings for the Redis-backed distributed cache: server addresses and
 * credentials, connect and command timeouts, TLS options, connection and command retry behaviour,
 * an expiration ceiling and the serializer choice. Every property carries a ConfigurationOptions
 * attribute that gives its default value and, for some, whether a default is allowed.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Peldera.Infra;

namespace Peldera.Distributed.Cache.Redis.Configuration
{
    public interface IRedisCacheConfiguration
    {
        [ConfigurationOptions(DefaultValue = true)]
        public bool RedisCacheUseStreamsConfiguration { get; }

        [ConfigurationOptions(DefaultValue = "Unknown")]
        public string ServiceName { get; }

        /// <summary>
        /// The default of 31536000000 ms equals 365 × 24 × 3600 × 1000 ms, which is 365 days.
        /// </summary>
        [ConfigurationOptions(DefaultValue = 31536000000)]
        public long MaximumAllowedExpirationTimeInMs { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheAddresses { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheUser { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCachePassword { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        bool RedisCacheAbortOnConnectFail { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 0)]
        int RedisCacheConnectTimeout { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 0)]
        int RedisCacheCommandsTimeout { get; }

        [ConfigurationOptions(DefaultValue = false)]
        bool RedisCacheSslEnabled { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        bool RedisCacheDebugSslIssues { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
        bool RedisCacheSslSkipValidation { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheSslHost { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheSslCertificate { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string RedisCacheSslLocalCertificate { get; }

        /// <summary>
        /// SslProtocols is a flags enum, so several protocol versions can be combined here. None
        /// lets the operating system choose the protocol.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = SslProtocols.None)]
        SslProtocols RedisCacheEnabledSslProtocols { get; }

        /// <summary>
        /// With NoCheck, the certificate's revocation status is not checked during TLS validation.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = X509RevocationMode.NoCheck)]
        X509RevocationMode RedisCacheCertificateRevocationCheckMode { get; }

        [ConfigurationOptions(DefaultValue = 5000)]
        int RedisCacheConnectionRetryTimeInMs { get; }

        [ConfigurationOptions(DefaultValue = "Exponential")]
        string RedisCacheConnectionRetryPolicyType { get; }

        /// <summary>
        /// Command retries default to 0 and are set apart from the connection retry time and policy
        /// above.
        /// </summary>
        [ConfigurationOptions(AllowDefault = true, DefaultValue = 0)]
        int RedisCommandNumberOfRetries { get; }

        [ConfigurationOptions(AllowDefault = true, DefaultValue = 10000)]
        int RedisCommandMinRetryInterval { get; }

        [ConfigurationOptions(DefaultValue = SerializerType.Default)]
        SerializerType RedisSerializerType { get; }
    }
}

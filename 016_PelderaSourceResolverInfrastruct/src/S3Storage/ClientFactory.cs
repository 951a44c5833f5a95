using System;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

/// <summary>
///     <see cref="ClientFactory" /> is responsible for the creation of any instance of <see cref="AmazonS3Client" />. The
///     client instance is governed by the <see cref="ILocalStorageServiceConfiguration" />
/// </summary>
[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
internal sealed class ClientFactory : IClientFactory<IAmazonS3>
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="ClientFactory" /> class.
    /// </summary>
    /// <param name="configuration">The <see cref="ILocalStorageServiceConfiguration" />.</param>
    /// <param name="localProfileProvider">The <see cref="LocalProfileProvider" />.</param>
    public ClientFactory (ILocalStorageServiceConfiguration configuration, LocalProfileProvider localProfileProvider)
    {
        _configuration = configuration;
        _localProfileProvider = localProfileProvider;
    }

    /// <summary>
    ///     Creates the <see cref="AmazonS3Client" />.
    /// </summary>
    /// <returns>
    ///     The instance of <see cref="AmazonS3Client" />.
    /// </returns>
    /// <exception cref="S3StorageServiceException">
    ///     thrown when the creation of the <see cref="AmazonS3Client" /> fails.
    /// </exception>
    public IAmazonS3 CreateClient()
    {
        // Every failure comes out as S3StorageServiceException; one already of that type passes
        // through unwrapped so its error code is kept.
        try
        {
            if (IsLocalS3Service())
            {
                // The local endpoint is used only when all four local settings are non-empty; if
                // any one is missing the code falls back to the profile or default chain.
                string accessKey = _configuration.LocalAccessKey;
                string secretKey = _configuration.LocalSecretKey;

                // Path-style addressing puts the bucket in the URL path instead of the host name,
                // which a custom ServiceURL endpoint usually needs.
                var amazonS3Config = new AmazonS3Config
                {
                    RegionEndpoint = RegionEndpoint.GetBySystemName(_configuration.LocalRegion),
                    ServiceURL = _configuration.LocalServerUrl,
                    ForcePathStyle = true,
                };

                return new AmazonS3Client(accessKey, secretKey, amazonS3Config);
            }

            // With no local profile, the parameterless client resolves credentials and region
            // through the SDK's default chain.
            return _localProfileProvider.ShouldUseLocalProfile
                ? new AmazonS3Client(
                    _localProfileProvider.Credentials,
                    _localProfileProvider.Region)
                : new AmazonS3Client();
        }
        catch (S3StorageServiceException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.CreateS3ClientError,
                "An error occurred while creating the AmazonS3Client.",
                ex);
        }
    }

    /// <summary>
    ///     Indicates whether a local S3 service is fully configured.
    /// </summary>
    private bool IsLocalS3Service()
    {
        // A null configuration is tolerated here, but the local branch in CreateClient reads it
        // only after this returns true.
        if (_configuration == null)
        {
            return false;
        }

        if (_configuration.LocalAccessKey.IsNullOrEmpty())
        {
            return false;
        }

        if (_configuration.LocalRegion.IsNullOrEmpty())
        {
            return false;
        }

        if (_configuration.LocalSecretKey.IsNullOrEmpty())
        {
            return false;
        }

        if (_configuration.LocalServerUrl.IsNullOrEmpty())
        {
            return false;
        }

        return true;
    }

    private readonly ILocalStorageServiceConfiguration _configuration;
    private readonly LocalProfileProvider _localProfileProvider;
}

/*
 * Builds the IAmazonS3 client for the storage service and picks one of three set-ups in order. The
 * first is an explicit endpoint with static keys, used when all four local settings are present.
 * The second is a client from LocalProfileProvider, used when it asks for its profile. Otherwise
 * the SDK's default client resolves credentials and region itself. Failures come out as
 * S3StorageServiceException.
 */
using System;
using Amazon;
using Amazon.S3;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;

namespace Peldera.SourceResolver.Infrastructure.S3Storage
{
    internal sealed class ClientFactory : IClientFactory<IAmazonS3>
    {
        private readonly ILocalStorageServiceConfiguration _configuration;

        private readonly LocalProfileProvider _localProfileProvider;

        public ClientFactory(ILocalStorageServiceConfiguration configuration, LocalProfileProvider localProfileProvider)
        {
            _configuration = configuration;
            _localProfileProvider = localProfileProvider;
        }

        public IAmazonS3 CreateClient()
        {
            try
            {
                if (IsLocalS3Service())
                {
                    var awsAccessKeyId = _configuration.LocalAccessKey;
                    var awsSecretAccessKey = _configuration.LocalSecretKey;
                    // Path-style addressing sends requests to ServiceURL/bucket/key rather than to
                    // a bucket subdomain of ServiceURL.
                    var s3Config = new AmazonS3Config
                    {
                        RegionEndpoint = RegionEndpoint.GetBySystemName(_configuration.LocalRegion),
                        ServiceURL = _configuration.LocalServerUrl,
                        ForcePathStyle = true
                    };

                    return new AmazonS3Client(awsAccessKeyId, awsSecretAccessKey, s3Config);
                }

                return _localProfileProvider.ShouldUseLocalProfile ?
                    new AmazonS3Client(_localProfileProvider.Credentials, _localProfileProvider.Region) :
                    new AmazonS3Client();
            }
            catch (S3StorageServiceException)
            {
                // Storage exceptions, such as those thrown by LocalProfileProvider, pass through
                // unchanged instead of being wrapped a second time.
                throw;
            }
            catch (Exception exception)
            {
                throw new S3StorageServiceException(S3StorageServiceError.CreateS3ClientError, "An error occurred while creating the AmazonS3Client.", exception);
            }
        }
        
        /// <summary>
        /// A null configuration, or any of the four settings for which IsNullOrEmpty is true, sends
        /// the factory to the non-local paths.
        /// </summary>
        private bool IsLocalS3Service()
        {
            if (_configuration is null) return false;
            if (_configuration.LocalAccessKey.IsNullOrEmpty()) return false;
            if (_configuration.LocalRegion.IsNullOrEmpty()) return false;
            if (_configuration.LocalSecretKey.IsNullOrEmpty()) return false;
            if (_configuration.LocalServerUrl.IsNullOrEmpty()) return false;
            return true;
        }
    }
}

/*
 * Supplies region and credentials for a named local AWS profile, guarded by ShouldUseLocalProfile.
 * The constructor sets that flag to false and the session to the inactive None value. As a result
 * ClientFactory takes its default-client path, and reading Region or Credentials throws.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;

namespace Peldera.SourceResolver.Infrastructure.S3Storage
{
    internal sealed class LocalProfileProvider
    {
        private readonly CredentialProfile _profile;

        public LocalProfileProvider()
        {
            ShouldUseLocalProfile = false;
            _profile = new CredentialProfile("Peldera.S3Storage", new CredentialProfileOptions());
            SessionInfo = AmazonAuthenticatedSessionWrapper.None;
        }

        private AmazonAuthenticatedSessionWrapper SessionInfo { get; }

        public bool ShouldUseLocalProfile { get; }
        
        public RegionEndpoint Region => 
            ShouldUseLocalProfile ? 
                RegionEndpoint.EUCentral1 : 
                throw new S3StorageServiceException(S3StorageServiceError.CreateS3ClientError, "Called although shouldn't use local profile");

        public AWSCredentials Credentials 
        {
            get
            {
                if (!ShouldUseLocalProfile)
                {
                    throw new S3StorageServiceException(S3StorageServiceError.CreateS3ClientError, "Called although shouldn't use local profile");
                }

                // An active session takes precedence. Otherwise the credentials of the
                // "Peldera.S3Storage" profile are resolved through the SDK's credential profile
                // store chain.
                return SessionInfo.IsSessionActive() ? SessionInfo.ToSessionAwsCredentials() : _profile.GetAWSCredentials(new CredentialProfileStoreChain());
            }
        }
    }
}

using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using JetBrains.Annotations;
using Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

/// <summary>
///     Controls the retrieval of local credentials. Always works if exists.
/// </summary>
[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
internal sealed class LocalProfileProvider
{
    /// <summary>
    /// Built with empty options, so it holds no keys of its own.
    /// </summary>
    private readonly CredentialProfile _profile;

    /// <summary>
    ///     Gets the local profile session info.
    /// </summary>
    private AmazonAuthenticatedSessionWrapper SessionInfo { get; }

    /// <summary>
    ///     Indicates if should retrieve local credentials instead of using the general strategy that uses environment
    ///     variables and Amazon's local storage. Always works if the file exists.
    /// </summary>
    public bool ShouldUseLocalProfile { get; }

    /// <summary>
    ///     Gets the AWS profile region. Should not be used when <see cref="ShouldUseLocalProfile" /> is false.
    /// </summary>
    /// <exception cref="S3StorageServiceException">Thrown when attempted to get the region but the local profile should not be used.</exception>
    public RegionEndpoint Region
    {
        // The region is fixed and is not read from the profile.
        get
        {
            if (ShouldUseLocalProfile)
            {
                // AWS region we're using for our environments.
                return RegionEndpoint.EUCentral1;
            }

            throw new S3StorageServiceException(
                S3StorageServiceError.CreateS3ClientError,
                "Called although shouldn't use local profile");
        }
    }

    /// <summary>
    /// Throws S3StorageServiceException unless ShouldUseLocalProfile is true; callers must check
    /// that first.
    /// </summary>
    public AWSCredentials Credentials
    {
        get
        {
            if (!ShouldUseLocalProfile)
            {
                throw new S3StorageServiceException(
                    S3StorageServiceError.CreateS3ClientError,
                    "Called although shouldn't use local profile");
            }

            // An active session takes precedence; otherwise credentials come from the profile
            // through the credential store chain.
            return SessionInfo.IsSessionActive()
                ? SessionInfo.ToSessionAwsCredentials()
                : _profile.GetAWSCredentials(new CredentialProfileStoreChain());
        }
    }

    /// <summary>
    /// As constructed here, ShouldUseLocalProfile is always false and SessionInfo is never active,
    /// so both getters above throw.
    /// </summary>
    public LocalProfileProvider()
    {
        ShouldUseLocalProfile = false;
        _profile = new CredentialProfile("Peldera.S3Storage", new CredentialProfileOptions());
        SessionInfo = AmazonAuthenticatedSessionWrapper.None;
    }
}

using System;
using Amazon.Runtime;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

/// <summary>
///     Wrapper for an AWS authenticated session. Provides information about AWS keys.
/// </summary>
public sealed class AmazonAuthenticatedSessionWrapper
{
    /// <summary>
    /// Parameter order here differs from SessionAWSCredentials, which takes the secret key before
    /// the token; callers must pass the token second.
    /// </summary>
    public AmazonAuthenticatedSessionWrapper(
        string accessKeyId,
        string sessionToken,
        string secretAccessKey,
        DateTime? expirationDate)
    {
        AccessKeyId = accessKeyId;
        SessionToken = sessionToken;
        SecretAccessKey = secretAccessKey;
        ExpirationDate = expirationDate;
    }

    /// <summary>
    /// Leaves every property null, so IsSessionActive is false and ToSessionAwsCredentials always
    /// throws for this instance.
    /// </summary>
    private AmazonAuthenticatedSessionWrapper()
    {
    }

    /// <summary>
    ///     The AWS access key id.
    /// </summary>
    public string AccessKeyId { get; }

    /// <summary>
    ///     The AWS session token. Optional.
    /// </summary>
    public string SessionToken { get; }

    /// <summary>
    ///     The AWS secret access key.
    /// </summary>
    public string SecretAccessKey { get; }

    /// <summary>
    ///     The AWS session expiration date.
    /// </summary>
    public DateTime? ExpirationDate { get; }

    /// <summary>
    ///     Converts an instance of <see cref="AmazonAuthenticatedSessionWrapper" /> to an instance of
    ///     <see cref="SessionAWSCredentials" />
    /// </summary>
    /// <returns></returns>
    public SessionAWSCredentials ToSessionAwsCredentials()
    {
        // A session with no expiration date counts as inactive, so it never yields credentials.
        if (IsSessionActive())
        {
            return new SessionAWSCredentials(AccessKeyId, SecretAccessKey, SessionToken);
        }

        throw new InvalidOperationException("Can't create credentials for an inactive session");
    }

    /// <summary>
    ///     Indicates if the session is valid and not expired.
    /// </summary>
    /// <returns>
    ///     True - session is valid - false otherwise.
    /// </returns>
    public bool IsSessionActive()
    {
        // Compares against local time, so ExpirationDate must be a local time; a UTC value would
        // shift the cutoff by the machine's offset.
        return ExpirationDate.HasValue && ExpirationDate.Value > DateTime.Now;
    }

    /// <summary>
    ///     Represents an instance of <see cref="AmazonAuthenticatedSessionWrapper" /> containing only a null value.
    /// </summary>
    [PublicAPI]
    internal static AmazonAuthenticatedSessionWrapper None
    {
        // A new instance on every read, so compare instances with IsSessionActive rather than by
        // reference.
        get { return new AmazonAuthenticatedSessionWrapper(); }
    }
}

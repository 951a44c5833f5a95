/*
 * Holds temporary AWS session credentials with an optional expiry, and turns them into SDK session
 * credentials only while that expiry lies in the future.
 */
using System;
using Amazon.Runtime;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

public sealed class AmazonAuthenticatedSessionWrapper
{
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

    private AmazonAuthenticatedSessionWrapper()
    {
    }

    public string? AccessKeyId { get; }
    
    public string? SessionToken { get; }
    
    public string? SecretAccessKey { get; }
    
    public DateTime? ExpirationDate { get; }
    
    public SessionAWSCredentials ToSessionAwsCredentials() =>
        IsSessionActive() ? 
            new SessionAWSCredentials(AccessKeyId, SecretAccessKey, SessionToken) : 
            throw new InvalidOperationException("Can't create credentials for an inactive session");

    /// <summary>
    /// A missing expiry counts as inactive. The comparison uses local time, so the stored expiry
    /// has to be a local time for the check to mean what it says.
    /// </summary>
    public bool IsSessionActive() => ExpirationDate is not null && ExpirationDate.Value > DateTime.Now;

    /// <summary>
    /// Each read returns a new instance with every value null, which is never active.
    /// </summary>
    internal static AmazonAuthenticatedSessionWrapper None => new();
}

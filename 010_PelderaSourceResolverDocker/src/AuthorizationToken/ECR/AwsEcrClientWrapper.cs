/*
 * Creates the SDK ECR client once, using the SDK's default configuration and credential lookup. If
 * that throws AmazonClientException, it keeps null and logs a warning. It exposes the null state
 * so callers can check it before requesting a token.
 */
using Amazon.ECR;
using Amazon.ECR.Model;
using Amazon.Runtime;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.AuthorizationToken.ECR;

public sealed class AwsEcrClientWrapper : IAwsEcrClientWrapper
{
    private readonly AmazonECRClient _awsEcrClient;
    
    public AwsEcrClientWrapper(IExtendedLogger logger)
    {
        try
        {
            _awsEcrClient = new AmazonECRClient();
        }
        catch(AmazonClientException)
        {
            _awsEcrClient = null;
            logger.Warning("AWS config and/or credentials are not configured correctly.");
        }
    }
    
    public bool AwsEcrClientIsNull() => _awsEcrClient == null;

    /// <summary>
    /// No null check here: callers must test AwsEcrClientIsNull first.
    /// </summary>
    public async Task<GetAuthorizationTokenResponse> GetAuthorizationTokenAsync(GetAuthorizationTokenRequest request) => await _awsEcrClient.GetAuthorizationTokenAsync(request);
}

/*
 * Requests an ECR authorization token through the client wrapper and wraps the first returned
 * token as a "Basic" DockerAuthorizationTokenDto. It throws AmazonECRException when the wrapper
 * has no client, when the status is not OK, or when AuthorizationData is empty. Failures inside
 * the try are logged as warnings and rethrown unchanged.
 */
using System.Net;
using Amazon.ECR;
using Amazon.ECR.Model;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.AuthorizationToken.ECR;

public sealed class AwsEcrAuthorizationTokenGenerator : IAwsEcrAuthorizationTokenGenerator
{
    private readonly IAwsEcrClientWrapper _awsEcrClientWrapper;
    private readonly IExtendedLogger _logger;
    
    public AwsEcrAuthorizationTokenGenerator(IAwsEcrClientWrapper awsEcrClientWrapper, IExtendedLogger logger)
    {
        _awsEcrClientWrapper = awsEcrClientWrapper;
        _logger = logger;
    }

    public async Task<DockerAuthorizationTokenDto> GenerateAwsEcrAuthorizationToken()
    {
        // Checked before any request, because the wrapper keeps a null client when SDK setup
        // failed and would dereference it in GetAuthorizationTokenAsync.
        if (_awsEcrClientWrapper.AwsEcrClientIsNull())
        {
            const string errorMessage = "Unable to generate AWS ECR authorization token, because AWS config and/or credentials are not configured correctly.";
            _logger.Warning(errorMessage);
            throw new AmazonECRException(errorMessage);
        }
        
        try
        {
            _logger.Info("Get AWS ECR authorization token");
            
            var authorizationRequest = new GetAuthorizationTokenRequest();
            var response = await _awsEcrClientWrapper.GetAuthorizationTokenAsync(authorizationRequest);

            if (response.HttpStatusCode != HttpStatusCode.OK)
            {
                throw new AmazonECRException(
                    $"Could not get AWS ECR authorization token. StatusCode: {response.HttpStatusCode}");
            }
            
            // Guards the [0] index below; an empty list would otherwise throw an out-of-range
            // exception instead of this message.
            if(response.AuthorizationData.Count == 0)
            {
                throw new AmazonECRException(
                    $"Could not get AWS ECR authorization token. Response empty.");
            }

            // Only the first authorization entry is used; any further entries are ignored.
            string token = response.AuthorizationData[0].AuthorizationToken;
            return new DockerAuthorizationTokenDto("Basic", token);
        }
        catch (AmazonECRException e)
        {
            // This logs exceptions thrown inside the try, including the two raised above. The
            // missing-client case is outside the try and is logged only by the check.
            _logger.Warning(e.Message);
            // A bare `throw` keeps the original stack trace for the caller.
            throw;
        }
        catch (Exception e)
        {
            _logger.Warning(e.Message);
            throw;
        }
    }
}

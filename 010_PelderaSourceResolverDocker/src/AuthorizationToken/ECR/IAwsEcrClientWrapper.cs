/*
 * Abstraction over the ECR client that lets callers detect a missing client before requesting
 * tokens.
 */
using Amazon.ECR.Model;
using Amazon.Runtime;

namespace Peldera.SourceResolver.Docker.AuthorizationToken.ECR;

public interface IAwsEcrClientWrapper
{
    bool AwsEcrClientIsNull();
    Task<GetAuthorizationTokenResponse> GetAuthorizationTokenAsync(GetAuthorizationTokenRequest request);
}

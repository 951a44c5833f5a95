/*
 * Contract for generating an AWS ECR token; it takes no per-image input.
 */
namespace Peldera.SourceResolver.Docker.AuthorizationToken.ECR;

public interface IAwsEcrAuthorizationTokenGenerator
{
    Task<DockerAuthorizationTokenDto> GenerateAwsEcrAuthorizationToken();
}

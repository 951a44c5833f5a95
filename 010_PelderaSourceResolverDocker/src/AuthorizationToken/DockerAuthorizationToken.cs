/*
 * Caches one authorization token per registry type and hands it out. A registry's generator is
 * called only when its cached token still equals the empty default DTO or the caller passes retry.
 * Each generate helper overwrites the shared cached property before returning it, so later calls
 * reuse that value. The cache is keyed by registry alone, so the image matters only when a new
 * Docker Hub token is generated. ContainerRegistry.None yields null, and any other registry value
 * throws NotImplementedException.
 */
using Peldera.SourceResolver.Docker.AuthorizationToken.DockerHub;

namespace Peldera.SourceResolver.Docker.AuthorizationToken;

using ECR;
using PackageManagersDomain.Models.ContainerScan;

public sealed class DockerAuthorizationToken : IDockerAuthorizationToken
{
    /// <summary>
    /// Last Docker Hub token obtained. It starts as an empty DTO, which GetAuthorizationToken reads
    /// as "no token yet".
    /// </summary>
    private DockerAuthorizationTokenDto DockerHubAuthorizationToken { get; set; }
    private DockerAuthorizationTokenDto AwsEcrAuthorizationToken { get; set; }
    private readonly IDockerHubAuthorizationTokenGenerator _dockerHubAuthorizationTokenGenerator;
    private readonly IAwsEcrAuthorizationTokenGenerator _awsEcrAuthorizationTokenGenerator;
    
    public DockerAuthorizationToken(
        IDockerHubAuthorizationTokenGenerator dockerHubAuthorizationTokenGenerator,
        IAwsEcrAuthorizationTokenGenerator awsEcrAuthorizationTokenGenerator)
        :this(dockerHubAuthorizationTokenGenerator, awsEcrAuthorizationTokenGenerator, 
            new DockerAuthorizationTokenDto(), new DockerAuthorizationTokenDto())
    {
    }

    /// <summary>
    /// Lets callers preset both cached tokens. The other constructor passes empty DTOs, so the
    /// first request per registry always generates a token.
    /// </summary>
    public DockerAuthorizationToken(
        IDockerHubAuthorizationTokenGenerator dockerHubAuthorizationTokenGenerator,
        IAwsEcrAuthorizationTokenGenerator awsEcrAuthorizationTokenGenerator,
        DockerAuthorizationTokenDto dockerHubAuthorizationToken,
        DockerAuthorizationTokenDto awsEcrAuthorizationToken)
    {
        _dockerHubAuthorizationTokenGenerator = dockerHubAuthorizationTokenGenerator;
        _awsEcrAuthorizationTokenGenerator = awsEcrAuthorizationTokenGenerator;
        DockerHubAuthorizationToken = dockerHubAuthorizationToken;
        AwsEcrAuthorizationToken = awsEcrAuthorizationToken;
    }

    /// <summary>
    /// An empty DTO has null Type and Token, and Equals compares both. A fresh cache therefore
    /// matches `new DockerAuthorizationTokenDto()`. For example, the first DockerHub call with
    /// retry false generates a token, and a second call returns the cached one.
    /// </summary>
    public async Task<DockerAuthorizationTokenDto> GetAuthorizationToken(ContainerRegistryInfoDto containerRegistryInfo,
        bool retry = false)
        => containerRegistryInfo.ContainerRegistry switch
        {
            ContainerRegistry.DockerHub => retry || DockerHubAuthorizationToken.Equals(new DockerAuthorizationTokenDto())
                ? await GenerateDockerHubAuthorizationToken(containerRegistryInfo.Image)
                : DockerHubAuthorizationToken,
            ContainerRegistry.AwsEcr => retry || AwsEcrAuthorizationToken.Equals(new DockerAuthorizationTokenDto())
                ? await GenerateAwsEcrAuthorizationToken()
                : AwsEcrAuthorizationToken,
            ContainerRegistry.None => null,
            _ => throw new NotImplementedException($"Docker container registry {containerRegistryInfo.ContainerRegistry} does not exist")
        };

    private async Task<DockerAuthorizationTokenDto> GenerateDockerHubAuthorizationToken(string image)
    {
        // Stored before returning so that the next non-retry call skips the generator.
        DockerHubAuthorizationToken = await _dockerHubAuthorizationTokenGenerator.GenerateDockerHubAuthorizationToken(image);
        return DockerHubAuthorizationToken;
    }

    private async Task<DockerAuthorizationTokenDto> GenerateAwsEcrAuthorizationToken()
    {
        AwsEcrAuthorizationToken = await _awsEcrAuthorizationTokenGenerator.GenerateAwsEcrAuthorizationToken();
        return AwsEcrAuthorizationToken;
    }
}

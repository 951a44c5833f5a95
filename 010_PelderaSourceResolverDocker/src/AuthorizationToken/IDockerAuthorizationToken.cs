/*
 * Contract for getting a registry token; retry defaults to false.
 */
namespace Peldera.SourceResolver.Docker.AuthorizationToken;

public interface IDockerAuthorizationToken
{
    Task<DockerAuthorizationTokenDto> GetAuthorizationToken(ContainerRegistryInfoDto containerRegistryInfo, bool retry = false);
}

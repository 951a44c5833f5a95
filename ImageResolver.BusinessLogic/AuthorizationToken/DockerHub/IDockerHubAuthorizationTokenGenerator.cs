/*
 * Contracts for generating a Docker Hub token per image and for the optional Docker Hub
 * credentials, which default to empty strings.
 */
using Peldera.Infra;

namespace ImageResolver.BusinessLogic.AuthorizationToken.DockerHub;

public interface IDockerHubAuthorizationTokenGenerator
{
     Task<DockerAuthorizationTokenDto> GenerateDockerHubAuthorizationToken(string image);
}

public interface IDockerHubConfiguration
{
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    public string DockerhubUsername { get; set; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    public string DockerhubToken { get; set; }
    
}

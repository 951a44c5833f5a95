using System.Net;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System.Web;

namespace Peldera.SourceResolver.Docker.AuthorizationToken.DockerHub;

public sealed class DockerHubAuthorizationTokenGenerator : IDockerHubAuthorizationTokenGenerator
{
    private readonly IRestClient _httpClient;
    private readonly IDockerHubConfiguration _dockerhubConfig;
    private readonly IExtendedLogger _logger;

    
    public DockerHubAuthorizationTokenGenerator(IRestClient httpClient, IDockerHubConfiguration dockerhubConfig, IExtendedLogger logger)
    {
        _httpClient = httpClient;
        _dockerhubConfig = dockerhubConfig;
        _logger = logger;
    }
    
    public async Task<DockerAuthorizationTokenDto> GenerateDockerHubAuthorizationToken(string image)
    {
        var queryParams = $"service=registry.docker.io&scope={HttpUtility.UrlEncode(string.Join(':', "repository", image, "pull"))}";
        Uri uri = new($"https://auth.docker.io/token?{queryParams}");

        _logger.Info($"Get access token for {image}");
        var request = new RestRequest(uri);

        bool useAuthentication = !string.IsNullOrWhiteSpace(_dockerhubConfig.DockerhubUsername) && !string.IsNullOrWhiteSpace(_dockerhubConfig.DockerhubToken);

        IRestResponse response;
        if (useAuthentication)
        {
            _logger.Info($"Using {_dockerhubConfig.DockerhubUsername} to generate access token");
            response = await _httpClient.ExecuteAsync(request, _dockerhubConfig.DockerhubUsername, _dockerhubConfig.DockerhubToken);
        }
        else
        {
            _logger.Warning("DockerhubUsername or DockerhubToken was not configured, rate limits are applied for anonymous requests");
            response = await _httpClient.ExecuteAsync(request);
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized && useAuthentication)
        {
            throw new WebException($"The user {_dockerhubConfig.DockerhubUsername} does not have permissions to get a token");
        }

        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new WebException(
                $"Could not retrieve bearer token for imageName: {image}. StatusCode: {response.StatusCode}");
        }

        string token = JsonConvert.DeserializeObject<BearerTokenDto>(response.Content)?.AccessToken ?? string.Empty;
        return new DockerAuthorizationTokenDto("Bearer", token);
    }
}

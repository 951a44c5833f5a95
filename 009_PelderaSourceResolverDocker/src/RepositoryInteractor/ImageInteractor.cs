/*
 * Fetches image manifests and layer blobs from a registry's v2 HTTP API, attaching an
 * authorisation token when one is available. Each download first obtains a token and sends the
 * request. On a non-OK status it retries after a one-second pause, asking for a new token after a
 * 401. When retries run out without an OK response it throws WebException, which LayerDownloader
 * catches and logs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Docker.AuthorizationToken;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using RestSharp;

namespace Peldera.SourceResolver.Docker.RepositoryInteractor;

public sealed class ImageInteractor : IImageInteractor
{
    private readonly IDockerAuthorizationToken _dockerAuthorizationToken;
    private readonly IRestClient _httpClient;
    private readonly IExtendedLogger _logger;

    public ImageInteractor(IDockerAuthorizationToken dockerAuthorizationToken, IRestClient httpClient, IExtendedLogger logger)
    {
        _dockerAuthorizationToken = dockerAuthorizationToken;
        _httpClient = httpClient;
        _logger = logger;
    }
        
    public async Task<string> DownloadManifest(ContainerRegistry registry, string host, string imageName, string imageTag)
    {
        var manifestUrl = $"https://{host}/v2/{imageName}/manifests/{imageTag}";
        var uri = new Uri(manifestUrl);
        _logger.Info($"Downloading manifest for {imageName}:{imageTag}");
        var registryInfo = new ContainerRegistryInfoDto(registry, imageName);
        // The flag is false here; true is passed only after a 401, where the log calls it a
        // request for a new token.
        var authorizationToken = await _dockerAuthorizationToken.GetAuthorizationToken(registryInfo, false);
        var response = await GetManifest(uri, imageName, imageTag, registryInfo, authorizationToken);
        return response.Content;
    }

    public async Task<Stream> DownloadLayer(ContainerRegistry registry, string host, string imageName, string layerDigest)
    {
        var layerUrl = $"https://{host}/v2/{imageName}/blobs/{layerDigest}";
        var uri = new Uri(layerUrl);
        _logger.Info($"Downloading layer {layerDigest} for {imageName}");
        var registryInfo = new ContainerRegistryInfoDto(registry, imageName);
        var authorizationToken = await _dockerAuthorizationToken.GetAuthorizationToken(registryInfo, false);
        var response = await GetLayer(uri, layerDigest, registryInfo, authorizationToken);
        // The whole blob is held in memory as the response's raw bytes before being handed on.
        return new MemoryStream(response.RawBytes);
    }

    private async Task<IRestResponse> GetManifest(Uri uri, string imageName, string imageTag, ContainerRegistryInfoDto registryInfo, DockerAuthorizationTokenDto? token, int retries = 6)
    {
        var request = new RestRequest(uri)
            .AddHeader("Accept", "application/vnd.docker.distribution.manifest.v1+json");

        // A null token sends the request without authorisation.
        if (token != null)
        {
            request = request.AuthorizeRequest(token.Type, token.Token);
        }

        var response = await _httpClient.ExecuteAsync(request);

        while (response.StatusCode != HttpStatusCode.OK && retries > 0)
        {
            // The returned token replaces the old one, so a refreshed token is used by the next
            // attempt.
            var (handled, dockerAuthorizationToken) = await HandleBadResponses(response, imageName, registryInfo, token);
            token = dockerAuthorizationToken;
            if (!handled)
                _logger.Warning($"Retrying to retrieve manifest for image {imageName} with tag {imageTag}. Because: {response.Content}");

            retries--;
            await Task.Delay(1000);

            // Each retry is a nested call with the reduced count, which runs its own retry loop
            // before returning here.
            response = await GetManifest(uri, imageName, imageTag, registryInfo, token, retries);
        }

        if (response.StatusCode != HttpStatusCode.OK)
            throw new WebException($"Could not retrieve manifest for imageName: {imageName} with tag {imageTag}. Because: {response.Content}");

        return response;
    }

    private async Task<IRestResponse> GetLayer(Uri uri, string layerDigest, ContainerRegistryInfoDto registryInfo, DockerAuthorizationTokenDto? token, int retries = 6)
    {
        var request = new RestRequest(uri);
        if (token != null)
        {
            request = request.AuthorizeRequest(token.Type, token.Token);
        }

        var response = await _httpClient.ExecuteAsync(request);

        while (response.StatusCode != HttpStatusCode.OK && retries > 0)
        {
            var (handled, dockerAuthorizationToken) = await HandleBadResponses(response, registryInfo.Image, registryInfo, token);
            token = dockerAuthorizationToken;
            // Unlike failed manifest attempts, failed layer attempts log at Info level.
            if (!handled)
                _logger.Info($"Retrying to retrieve layer {layerDigest} for image {registryInfo.Image}. Because: {response.Content}");
                
            retries--;
            await Task.Delay(1000);

            response = await GetLayer(uri, layerDigest, registryInfo, token, retries);
        }

        if (response.StatusCode != HttpStatusCode.OK)
            throw new WebException($"Could not retrieve layer: {layerDigest} for imageName {registryInfo.Image}. Because: {response.Content}");

        return response;
    }

    /// <summary>
    /// Only a 401 counts as handled, and it fetches a new token. Any other status leaves the token
    /// unchanged and reports false, so the caller logs the response body.
    /// </summary>
    private async Task<(bool, DockerAuthorizationTokenDto?)> HandleBadResponses(IRestResponse response, string imageName, ContainerRegistryInfoDto registryInfo, DockerAuthorizationTokenDto? token)
    {
        var handled = true;
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.Info($"Unauthorized request for image {imageName}, requesting for a new token");
            token = await _dockerAuthorizationToken.GetAuthorizationToken(registryInfo, true);
        }

        else
        {
            handled = false;
        }

        return (handled, token);
    }
}

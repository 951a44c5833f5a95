/*
 * Talks to Docker Hub over HTTP: it gets a pull token from the auth service, then uses that token
 * to fetch an image manifest or a layer blob from the registry. Token requests send basic
 * credentials from configuration when both username and token are set, and are anonymous
 * otherwise. Manifest and layer downloads retry up to six more times after a failed first attempt,
 * waiting a second between attempts and fetching a fresh token whenever the registry answers 401.
 * Layer downloads first send a HEAD request to learn the expected size, and they only accept a
 * body of exactly that many bytes.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using HttpMethod = RestSharp.Method;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;
using System.Web;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    public sealed class DockerHubInteractor : IDockerHubInteractor
    {
        private readonly IRestClient _httpClient;
        private readonly IDockerHubConfiguration _dockerhubConfig;
        private readonly IExtendedLogger _logger;

        public DockerHubInteractor(IRestClient httpClient, IDockerHubConfiguration dockerhubConfig, IExtendedLogger logger) {
            _httpClient = httpClient;
            _dockerhubConfig = dockerhubConfig;
            _logger = logger;
        }

        public async Task<BearerTokenDto> GetBearerToken(string imageName, string service = "registry.docker.io", string action = "pull") {
            // For imageName "library/ubuntu" the scope is "repository:library/ubuntu:pull",
            // URL-encoded so that its colons and slash are percent-escaped; service is appended
            // without encoding.
            var query = "service="+service+"&scope=" + HttpUtility.UrlEncode(string.Join(':',"repository",imageName, action));

            Uri uri = new Uri("https://auth.docker.io/token?"+query);
            
            _logger.Info($"Get access token for {imageName}");
            var request = new RestRequest(uri);

            var useAuthentication = !string.IsNullOrWhiteSpace(_dockerhubConfig.DockerhubUsername)
                                    && !string.IsNullOrWhiteSpace(_dockerhubConfig.DockerhubToken);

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

            // A 401 gets the credential-specific message only when credentials were sent; an
            // anonymous 401 falls through to the generic non-OK error below.
            if (response.StatusCode == HttpStatusCode.Unauthorized && useAuthentication)
            {
                throw new WebException($"The user {_dockerhubConfig.DockerhubUsername} does not have permissions to get a token");
            }

            if (response.StatusCode != HttpStatusCode.OK)
                throw new WebException($"Could not retrieve bearer token for imageName: {imageName}. StatusCode: {response.StatusCode}");

            // A JSON body of null deserializes to null, so an empty-token DTO is returned in its
            // place.
            return JsonConvert.DeserializeObject<BearerTokenDto>(response.Content) ?? new BearerTokenDto();
        }

        public async Task<string> DownloadManifest(string imageName, string imageTag, BearerTokenDto token)
        {
            var url = "https://registry.hub.docker.com/v2/" + imageName + "/manifests/" + imageTag;
            Uri uri = new Uri(url);

            _logger.Info($"Downloading manifest for {imageName}:{imageTag}");

            var response = await GetManifest(imageName, imageTag, token, uri);

            return response.Content;
        }

        public async Task<Stream> DownloadLayer(string imageName, string layerDigest, BearerTokenDto token)
        {
            var url = "https://registry.hub.docker.com/v2/" + imageName + "/blobs/" + layerDigest;
            Uri uri = new Uri(url);
            
            _logger.Info($"Downloading layer {layerDigest} for {imageName}");

            var targetLayerSize = await GetTargetLayerSize(token, uri);
            var layerResponse = await GetLayer(imageName, layerDigest, token, uri, targetLayerSize);

            // The whole layer is held in memory; the stream wraps response bytes that were already
            // checked against the HEAD size.
            return new MemoryStream(layerResponse.RawBytes);
        }

        private async Task<IRestResponse> GetManifest(string imageName, string imageTag, BearerTokenDto token, Uri uri, int retries = 6)
        {
            var response = await _httpClient.ExecuteAsync(new RestRequest(uri)
                .AuthorizeRequestBearer(token.AccessToken));

            // Each pass recurses with one fewer retry, so the inner call either returns an OK
            // response, which ends this loop, or throws once its budget reaches zero. With the
            // default of 6 that makes at most seven requests.
            while (response.StatusCode != HttpStatusCode.OK && retries > 0)
            {
                var (handled, newToken) = await HandleBadResponses(response, token, imageName);
                token = newToken;

                if (!handled)
                    _logger.Warning($"Retrying to retrieve manifest for image {imageName} with tag {imageTag}. Because: {response.Content}");
                
                retries--;
                // The one-second pause comes after any token refresh and before the recursive
                // attempt.
                await Task.Delay(1000);
                response = await GetManifest(imageName, imageTag, token, uri, retries);
            }

            if (response.StatusCode != HttpStatusCode.OK)
                throw new WebException($"Could not retrieve manifest for imageName: {imageName} with tag {imageTag}. Because: {response.Content}");
            
            return response;
        }

        private async Task<IRestResponse> GetLayer(string imageName, string layerDigest, BearerTokenDto token, Uri uri, long targetLayerSize, int retries = 6)
        {
            var layerResponse = await _httpClient.ExecuteAsync(new RestRequest(uri)
                .AuthorizeRequestBearer(token.AccessToken));

            // Retries while the body length differs from the HEAD-reported size. The recursion
            // works as in GetManifest, so the default of 6 allows at most seven GET requests.
            while (layerResponse.RawBytes.Length != targetLayerSize && retries > 0)
            {
                var (handled, newToken) = await HandleBadResponses(layerResponse, token, imageName);
                token = newToken;

                if (!handled)
                    _logger.Info($"Retrying to retrieve layer {layerDigest} for image {imageName} did not match expected length. Because: {layerResponse.Content}");

                retries--;
                await Task.Delay(1000);
                layerResponse = await GetLayer(imageName, layerDigest, token, uri, targetLayerSize, retries);
            }

            // Status is checked here as well, because the loop above looks only at length.
            if (layerResponse.StatusCode != HttpStatusCode.OK || layerResponse.RawBytes.Length != targetLayerSize)
                throw new WebException($"Could not retrieve layer: {layerDigest} for imageName {imageName}. Because: {layerResponse.Content}");
            return layerResponse;
        }

        /// <summary>
        /// On 401 it returns true with a freshly requested token, using the default service and
        /// pull action. For any other status it returns false with the caller's token unchanged,
        /// and the caller then logs the response body.
        /// </summary>
        private async Task<(bool, BearerTokenDto)> HandleBadResponses(IRestResponse response, BearerTokenDto token, string imageName)
        {
            var handled = true;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.Info($"Unauthorized request for image {imageName}, requesting for a new token");
                token = await GetBearerToken(imageName);
            }
            else
            {
                handled = false;
            }

            return (handled, token);
        }

        private async Task<long> GetTargetLayerSize(BearerTokenDto token, Uri uri)
        {
            var request = new RestRequest(uri, HttpMethod.HEAD)
                .AuthorizeRequestBearer(token.AccessToken);
            var response = await _httpClient.ExecuteAsync(request);

            if (response.StatusCode != HttpStatusCode.OK)
                throw new WebException("Error while finding layer size: " + response.Content);

            // The ContentLength of the HEAD response becomes the exact byte count GetLayer expects
            // from the GET.
            return response.ContentLength;
        }
    }
}

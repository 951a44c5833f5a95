/*
 * Downloads image manifests and layer blobs from a container registry over its v2 HTTP API. Each
 * public method builds the request URL, gets a non-refreshed authorization token, and passes the
 * work to a private fetcher. The fetcher sends the request and retries on any non-200 status. Both
 * fetchers share HandleBadResponses, which swaps in a refreshed token after a 401 and otherwise
 * leaves the token unchanged. A fetcher either returns a 200 response or throws once its retries
 * run out.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ImageResolver.BusinessLogic.AuthorizationToken;
using ImageResolver.BusinessLogic.HttpRequests;
using ImageResolver.Domain.Registry;
using Peldera.Logging.Abstractions.Interfaces;
using RestSharp;

namespace ImageResolver.BusinessLogic.RepositoryInteractor
{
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
            // Follows the registry v2 manifest path; new Uri throws UriFormatException if the
            // interpolated result is not a valid absolute URI.
            var url = $"https://{host}/v2/{imageName}/manifests/{imageTag}";
            var uri = new Uri(url);
            _logger.Info("Downloading manifest for " + imageName + ":" + imageTag);

            var registryInfo = new ContainerRegistryInfoDto(registry, imageName);
            // Starts with refresh: false; a refreshed token is requested only later, after a 401,
            // inside the retry loop.
            var token = await _dockerAuthorizationToken.GetAuthorizationToken(registryInfo, refresh: false);
            var response = await GetManifest(uri, imageName, imageTag, registryInfo, token);
            // The body is returned as text; a non-200 body never reaches here because GetManifest
            // throws instead.
            return response.Content;
        }

        public async Task<Stream> DownloadLayer(ContainerRegistry registry, string host, string imageName, string layerDigest)
        {
            var url = $"https://{host}/v2/{imageName}/blobs/{layerDigest}";
            var uri = new Uri(url);
            _logger.Info("Downloading layer " + layerDigest + " for " + imageName);

            var registryInfo = new ContainerRegistryInfoDto(registry, imageName);
            var token = await _dockerAuthorizationToken.GetAuthorizationToken(registryInfo, refresh: false);
            // Same token rule as for manifests: the first attempt uses the non-refreshed token.
            var response = await GetLayer(uri, layerDigest, registryInfo, token);

            // The whole blob is already held in RawBytes, so the stream is an in-memory view over
            // the downloaded bytes.
            return new MemoryStream(response.RawBytes);
        }
        
        /// <summary>
        /// Retries by recursion: each failed attempt decrements retries and calls itself, and the
        /// inner call either returns a 200 response or throws, so the loop body runs at most once
        /// per frame. With the default of 6, that allows 7 requests in total, one second apart,
        /// before an exception.
        /// </summary>
        private async Task<IRestResponse> GetManifest(Uri uri, string imageName, string imageTag, ContainerRegistryInfoDto registryInfo, DockerAuthorizationTokenDto token, int retries = 6)
        {
            var request = new RestRequest(uri)
                .AddHeader("Accept", "application/vnd.docker.distribution.manifest.v1+json");
            // The token is attached only when both its type and its value are set; otherwise the
            // request goes out without authorization.
            if (token is { Type: not null, Token: not null })
            {
                request = request.AuthorizeRequest(token.Type, token.Token);
            }

            var response = await _httpClient.ExecuteAsync(request);
             
            while (response.StatusCode != HttpStatusCode.OK && retries > 0)
            {
                // On a 401 this returns a refreshed token; any other status keeps the current
                // token and reports handled as false, which triggers the warning below.
                var (handled, newToken) = await HandleBadResponses(response, imageName, registryInfo, token);
                if (!handled)
                {
                    _logger.Warning($"Retrying to retrieve manifest for image {imageName} with tag {imageTag}. Because: {response.Content}");
                }

                // The token for the next attempt, whether or not it was refreshed.
                token = newToken;
                retries--;
                await Task.Delay(1000);
                response = await GetManifest(uri, imageName, imageTag, registryInfo, token, retries);
            }

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response;
            }

            var exception = $"Could not retrieve manifest for imageName: {imageName} with tag {imageTag}. Because: {response.Content}";
            // A final 401 surfaces as UnauthorizedAccessException and every other non-200 status
            // as WebException, each carrying the response body.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(exception);
            }
            throw new WebException(exception);
        }
        
        /// <summary>
        /// Same recursive retry scheme as GetManifest, but without an Accept header, and unhandled
        /// retries are logged at info level.
        /// </summary>
        private async Task<IRestResponse> GetLayer(Uri uri, string layerDigest, ContainerRegistryInfoDto registryInfo, DockerAuthorizationTokenDto token, int retries = 6)
        {
            var requestParams = new RestRequest(uri);
            if (token is { Type: not null, Token: not null })
            {
                requestParams = requestParams.AuthorizeRequest(token.Type, token.Token);   
            }

            var response = await _httpClient.ExecuteAsync(requestParams);

            while (response.StatusCode != HttpStatusCode.OK && retries > 0)
            {
                var (handled, newToken) = await HandleBadResponses(response, registryInfo.Image, registryInfo, token);
                if (!handled)
                {
                    _logger.Info($"Retrying to retrieve layer {layerDigest} for image {registryInfo.Image}. Because: {response.Content}");
                }

                token = newToken;
                retries--;
                await Task.Delay(1000);
                response = await GetLayer(uri, layerDigest, registryInfo, token, retries); 
            }

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return response;
            }

            var exception = $"Could not retrieve layer: {layerDigest} for imageName {registryInfo.Image}. Because: {response.Content}";
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(exception);
            }
            throw new WebException(exception);
        }

        /// <summary>
        /// Only 401 is treated as recoverable; callers still retry other statuses with the same
        /// token but log them as unhandled.
        /// </summary>
        private async Task<(bool handled, DockerAuthorizationTokenDto token)> HandleBadResponses(IRestResponse response, string imageName, ContainerRegistryInfoDto registryInfo, DockerAuthorizationTokenDto token)
        {
            var handled = true;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.Info("Unauthorized request for image " + imageName + ", requesting for a new token");
                token = await _dockerAuthorizationToken.GetAuthorizationToken(registryInfo, refresh: true);
            }
            else
            {
                handled = false;
            }

            return (handled, token);
        }
    }
}

/*
 * Wraps one RestSharp client, built at construction with a 15000 ms timeout and the proxy from
 * IClientProxyService. Every request runs under the scan's combined cancellation token. The
 * client, proxy and token are fixed when the wrapper is built, so an existing instance does not
 * pick up later proxy changes or a new scan token.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using RestSharp;
using RestSharp.Authenticators;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public sealed class RestClient : IRestClient
    {
        private readonly IClientProxyService _clientProxy;
        private readonly global::RestSharp.IRestClient _httpClient;
        private readonly CancellationTokenContext _scanCancellationToken;

        public RestClient(ICancellationTokenProvider cancellationTokenProvider, IClientProxyService clientProxy)
        {
            _clientProxy = clientProxy;
            // Order matters: _clientProxy must be assigned before CreateHttpClient reads it.
            _httpClient = CreateHttpClient();
            _scanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }

        public async Task<IRestResponse> ExecuteAsync(RestRequest request)
        {
            return await _httpClient.ExecuteAsync(request, _scanCancellationToken.ScanCombinedCancellationToken);
        }

        public async Task<IRestResponse> ExecuteAsync(RestRequest request, string username, string password)
        {
            // The authenticator adds the basic Authorization parameter to the request itself, so a
            // reused request keeps the credentials.
            new HttpBasicAuthenticator(username, password).Authenticate(_httpClient, request);
            return await ExecuteAsync(request);
        }

        public void AddBasicAuthentication(RestRequest request, string username, string password)
        {
            new HttpBasicAuthenticator(username, password).Authenticate(_httpClient, request);
        }

        public void RemoveHeader(RestRequest request, string header)
        {
            // Parameters match by exact, case-sensitive name and only the first match is removed,
            // whatever its kind; for example, pass Authorization to drop credentials added above.
            var parameter = request.Parameters.FirstOrDefault(a => a.Name == header);
            if (parameter != null)
            {
                request.Parameters.Remove(parameter);
            }
        }

        public Uri BuildUri(RestRequest request)
        {
            return _httpClient.BuildUri(request);
        }

        private global::RestSharp.RestClient CreateHttpClient()
        {
            return new global::RestSharp.RestClient
            {
                Timeout = 15000,
                Proxy = _clientProxy.GetClientProxy()
            };
        }
    }
}

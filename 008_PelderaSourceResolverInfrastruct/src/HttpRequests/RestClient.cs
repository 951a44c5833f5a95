/*
 * Adapts a RestSharp client, configured with a 15-second timeout and a proxy from the proxy
 * service, to the program's IRestClient. It adds the scan cancellation token to async calls and
 * provides helpers for basic authentication and header removal. One underlying client is built at
 * construction and shared by all requests.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using RestSharp;
using RestSharp.Authenticators;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

public sealed class RestClient : IRestClient
{
    private readonly IClientProxyService _clientProxy;
    private readonly System.Threading.CancellationToken _scanCancellationToken;
    private readonly RestSharp.IRestClient _httpClient;

    public RestClient(ICancellationTokenProvider cancellationTokenProvider, IClientProxyService clientProxy)
    {
        _clientProxy = clientProxy;
        // Must come after the _clientProxy assignment, because CreateHttpClient reads it for the
        // proxy.
        _httpClient = CreateHttpClient();
        _scanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    /// <summary>
    /// The synchronous path takes no cancellation token, so a cancelled scan doesn't interrupt it.
    /// </summary>
    public IRestResponse Execute(IRestRequest request) => _httpClient.Execute(request);
    public Task<IRestResponse> ExecuteAsync(IRestRequest request) => _httpClient.ExecuteAsync(request, _scanCancellationToken);

    public Task<IRestResponse> ExecuteAsync(IRestRequest request, string username, string password)
    {
        // Adds a basic Authorization header to this request, then sends it with the scan
        // cancellation token.
        new HttpBasicAuthenticator(username, password).Authenticate(_httpClient, request);
        return ExecuteAsync(request);
    }

    public void AddBasicAuthentication(IRestRequest request, string username, string password)
    {
        new HttpBasicAuthenticator(username, password).Authenticate(_httpClient, request);
    }

    public void RemoveHeader(IRestRequest request, string header)
    {
        // Matches any parameter with that name, not only header parameters, and removes only the
        // first match.
        Parameter? parameter = request.Parameters.FirstOrDefault(a => a.Name == header);
        if (parameter is not null)
        {
            request.Parameters.Remove(parameter);
        }
    }

    public Uri BuildUri(IRestRequest request) => _httpClient.BuildUri(request);

    private RestSharp.IRestClient CreateHttpClient()
    {
        return new RestSharp.RestClient
        {
            Timeout = 15000,
            Proxy = _clientProxy.GetClientProxy()
        };
    }
}

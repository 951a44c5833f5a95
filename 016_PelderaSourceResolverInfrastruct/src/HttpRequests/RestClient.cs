using RestSharp;
using RestSharp.Authenticators;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public sealed class RestClient : IRestClient
{
    /// <summary>
    ///     It's a wrapper around <see cref="RestSharp"/> to enable http requests.
    /// </summary>
    /// <param name="clientProxy"></param>
    public RestClient(IClientProxyService clientProxy)
    {
        _clientProxy = clientProxy;
        // The proxy is resolved once here; later changes to the scan arguments do not reach this
        // client.
        _httpClient = CreateHttpClient();
    }

    /// <summary>
    ///    Executes the http request through <see cref="RestSharp"/>
    /// </summary>
    /// <param name="request"></param>
    /// <returns>
    ///     A <see cref="IRestResponse"/> from the http call
    /// </returns>
    public IRestResponse Execute(IRestRequest request)
    {
        return _httpClient.Execute(request);
    }

    /// <summary>
    ///    Async executes the http request through <see cref="RestSharp"/>
    /// </summary>
    /// <param name="request"></param>
    /// <returns>
    ///     A <see cref="IRestResponse"/> from the http call
    /// </returns>
    public Task<IRestResponse> ExecuteAsync(IRestRequest request)
    {
        return _httpClient.ExecuteAsync(request);
    }

    public Task<IRestResponse> ExecuteAsync(IRestRequest request, string username, string password)
    {
        // Adds the Authorization header to the request itself, so it stays on that request object
        // if it is reused.
        new HttpBasicAuthenticator(username, password).Authenticate(_httpClient, request);
        return ExecuteAsync(request);
    }

    /// <summary>
    ///     Sets up the defaults for the RestClient
    /// </summary>
    private RestSharp.IRestClient CreateHttpClient()
    {
        return new RestSharp.RestClient
        {
            Timeout = 15000,
            Proxy = _clientProxy.GetClientProxy(),
        };
    }

    private readonly IClientProxyService _clientProxy;
    private readonly RestSharp.IRestClient _httpClient;
}

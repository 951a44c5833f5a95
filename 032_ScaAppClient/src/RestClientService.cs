/*
 * Hands out authenticated REST clients in two forms. One is a microservice client state carrying a
 * bearer token and a proxy-aware client factory. The other is a raw RestClient with a default
 * authorization header. Each call asks the access control client for a token or header again and
 * asks ClientProxyService for the proxy.
 */
using System;
using RestSharp;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.AccessControl;
using Peldera.MicroserviceCommunication.ApiClient;

namespace ScaAppClient
{
    public class RestClientService : IRestClientService
    {
        private readonly IClientProxyService _clientProxyService;
        private readonly IAccessControlClient _accessControlClient;
        private readonly IMicroserviceRestClient _microserviceRestClient;

        public RestClientService(IMicroserviceRestClient microserviceRestClient, IAccessControlClient accessControlClient, IClientProxyService clientProxyService)
        {
            _microserviceRestClient = microserviceRestClient;
            _accessControlClient = accessControlClient;
            _clientProxyService = clientProxyService;
        }

        public async Task<IMicroserviceRestClientState> CreateRestClient()
        {
            string token = await _accessControlClient.GetAuthorizationTokenAsync();
            IMicroserviceRestClientState state = _microserviceRestClient.UseAuthorization(token);
            // The factory is replaced so that every RestClient this state creates gets the
            // configured proxy, or null when none is set.
            state.Options.RestClientFactory = RestClientFactory;
            return state;
        }

        public async Task<RestClient> CreateHttpClient(string baseAddress)
        {
            // The proxy is set when the client is built; it is null when no proxy is configured.
            var httpClient = new RestClient(baseAddress) { Proxy = _clientProxyService.GetClientProxy() };

            (string authHeaderName, string authHeaderValue) = await _accessControlClient.GetAuthorizationHeaderAsync();

            // A default header is sent on every request made through this client, so callers add
            // no auth themselves.
            httpClient.AddDefaultHeader(authHeaderName, authHeaderValue);
            return httpClient;
        }

        private RestClient RestClientFactory(string baseUrl)
        {
            return new RestClient(baseUrl) { Proxy = _clientProxyService.GetClientProxy() };
        }
    }
}

/*
 * Creates REST clients for the backend services. One kind is a microservice client carrying an
 * authorization token; the other is a plain RestSharp client with an optional authorization
 * header. Both route traffic through the proxy from the proxy service, and that proxy is looked up
 * again each time a client is built.
 */
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.Logging.Abstractions.Interfaces;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.AccessControl.DTO;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using RestSharp;
using ScaAppClient.Infrastructure.Http;
using ScaAppClient.Infrastructure.Http.ErrorHandling;
using ScaAppClient.Infrastructure.Logging;
using ScaAppClient.Infrastructure.Retry;

namespace ScaAppClient;

public class RestClientService : IRestClientService
{
	private readonly IClientProxyService _clientProxyService;
	private readonly IAccessControlClient _accessControlClient;
	private readonly IMicroserviceRestClient _microserviceRestClient;

	public RestClientService(
		IMicroserviceRestClient microserviceRestClient,
		IAccessControlClient accessControlClient,
		IClientProxyService clientProxyService)
	{
		this._microserviceRestClient = microserviceRestClient;
		this._accessControlClient = accessControlClient;
		this._clientProxyService = clientProxyService;
	}

	public async Task<IMicroserviceRestClientState> CreateRestClient()
	{
		// A token is requested on every call, so each returned client carries the token handed out
		// at creation time.
		var authorizationToken = await _accessControlClient.GetAuthorizationTokenAsync();
		var client =
			_microserviceRestClient
				.UseAuthorization(authorizationToken);
		// Replacing the factory makes every RestClient that the microservice client creates pick
		// up the proxy. HttpErrorMapper.Map is set as its error handler.
		client.Options.RestClientFactory = RestClientFactory;
		client.Options.ErrorHandler = HttpErrorMapper.Map;

		return client;
	}
	public async Task<RestClient> CreateHttpClient(string baseAddress, bool useAuth = true)
	{
		var httpClient = new RestClient(baseAddress)
		{
			Proxy = _clientProxyService.GetClientProxy()
		};

		// With useAuth false, no authorization header is added to the client.
		if (useAuth)
		{
			var (name, value) = await _accessControlClient.GetAuthorizationHeaderAsync();
			httpClient.AddDefaultHeader(name, value);
		}
		return httpClient;
	}

	private RestClient RestClientFactory(string baseUrl)
	{
		return new RestClient(baseUrl)
		{
			Proxy = _clientProxyService.GetClientProxy()
		};
	}
}

using System.Net;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient;

/// <summary>
/// One authorized client: its settings, headers and request adapters apply to every later request it sends.
/// A reply outside 2xx throws, unless its status code was allowed, in which case the result is default.
/// </summary>
public interface IMicroserviceRestClientState
{
    MicroserviceRestClientOptions Options { get; }

    IMicroserviceRestClientState WithoutErrorLogs();

    IMicroserviceRestClientState WithoutSuccessLogs();

    IMicroserviceRestClientState AllowStatusCodes(params HttpStatusCode[] statusCodes);

    IMicroserviceRestClientState AddRestRequestAdapter(Action<IRestRequest> adapter);

    IMicroserviceRestClientState WithAdditionalHeaders(params (string Name, string Value)[] customHeaders);

    Task<T> Get<T>(string baseUrl, string resource = null);

    Task<T> Post<T>(string baseUrl, string resource, object body);

    Task<T> PostForResult<T>(object body, string url);

    /// <summary>PUT without a JSON body: the body comes from a request adapter.</summary>
    Task<T> Put<T>(string url, string resource);

    Task Put(object body, string url);
}

public sealed class MicroserviceRestClientOptions
{
    /// <summary>Makes the RestSharp client for a url (e.g. to set a proxy).</summary>
    public Func<string, RestClient> RestClientFactory { get; set; } = url => new RestClient(url);

    /// <summary>The exception a failed reply throws; when null (or it returns null) an HttpRequestException.</summary>
    public Func<IRestResponse, Exception> ErrorHandler { get; set; }
}

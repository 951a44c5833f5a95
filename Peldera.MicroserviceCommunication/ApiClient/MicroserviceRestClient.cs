/*
 * Sends JSON REST calls through RestSharp on behalf of one bearer token. UseAuthorization hands
 * out a fresh mutable state. Its fluent setters collect headers, request adapters, allowed status
 * codes and log switches, and these apply to every later request from that state. Send builds each
 * request in a fixed order, executes it with a client made for the target url, and turns the reply
 * into T, default, or an exception.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient;

public sealed class MicroserviceRestClient : IMicroserviceRestClient
{
    private readonly IExtendedLogger _logger;

    public MicroserviceRestClient(IExtendedLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A new state per call keeps one caller's headers and adapters out of another's; only the
    /// logger is shared.
    /// </summary>
    public IMicroserviceRestClientState UseAuthorization(string token) => new MicroserviceRestClientState(token, _logger);
}

internal sealed class MicroserviceRestClientState : IMicroserviceRestClientState
{
    /// <summary>
    /// Shared by all states; the same camelCase settings serialize request bodies and read replies.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new() { ContractResolver = new CamelCasePropertyNamesContractResolver() };

    private readonly string _token;
    private readonly IExtendedLogger _logger;
    private readonly List<Action<IRestRequest>> _adapters = new();
    /// <summary>
    /// The lists keep duplicates, so adding a header twice sends it twice, while the status set
    /// collapses repeats.
    /// </summary>
    private readonly List<(string Name, string Value)> _headers = new();
    private readonly HashSet<HttpStatusCode> _allowedStatusCodes = new();
    private bool _errorLogs = true;
    private bool _successLogs = true;

    public MicroserviceRestClientState(string token, IExtendedLogger logger)
    {
        _token = token;
        _logger = logger;
    }

    public MicroserviceRestClientOptions Options { get; } = new();

    public IMicroserviceRestClientState WithoutErrorLogs()
    {
        _errorLogs = false;
        return this;
    }

    public IMicroserviceRestClientState WithoutSuccessLogs()
    {
        _successLogs = false;
        return this;
    }

    public IMicroserviceRestClientState AllowStatusCodes(params HttpStatusCode[] statusCodes)
    {
        _allowedStatusCodes.UnionWith(statusCodes);
        return this;
    }

    public IMicroserviceRestClientState AddRestRequestAdapter(Action<IRestRequest> adapter)
    {
        _adapters.Add(adapter);
        return this;
    }

    public IMicroserviceRestClientState WithAdditionalHeaders(params (string Name, string Value)[] customHeaders)
    {
        _headers.AddRange(customHeaders);
        return this;
    }

    public Task<T> Get<T>(string baseUrl, string resource = null) => Send<T>(Method.GET, Combine(baseUrl, resource), null);

    public Task<T> Post<T>(string baseUrl, string resource, object body) => Send<T>(Method.POST, Combine(baseUrl, resource), body);

    public Task<T> PostForResult<T>(object body, string url) => Send<T>(Method.POST, url, body);

    public Task<T> Put<T>(string url, string resource) => Send<T>(Method.PUT, Combine(url, resource), null);

    /// <summary>
    /// Typed as string so the reply is taken as-is and never parsed as JSON.
    /// </summary>
    public Task Put(object body, string url) => Send<string>(Method.PUT, url, body);

    private static string Combine(string baseUrl, string resource) =>
        string.IsNullOrEmpty(resource) ? baseUrl : baseUrl.TrimEnd('/') + "/" + resource.TrimStart('/');

    private async Task<T> Send<T>(Method method, string url, object body)
    {
        var request = new RestRequest(method);
        if (!string.IsNullOrEmpty(_token))
        {
            request.AddHeader("Authorization", "Bearer " + _token);
        }

        foreach (var (name, value) in _headers)
        {
            request.AddHeader(name, value);
        }

        if (body != null)
        {
            request.AddParameter("application/json", JsonConvert.SerializeObject(body, JsonSettings), ParameterType.RequestBody);
        }

        // Adapters run last, so they see the token, headers and body already added and can add
        // more, such as the body of Put<T>.
        foreach (var adapter in _adapters)
        {
            adapter(request);
        }

        // The factory makes a fresh client for each request.
        var response = await Options.RestClientFactory(url).ExecuteAsync(request);
        if (response.IsSuccessful)
        {
            if (_successLogs)
            {
                _logger.Debug($"{method} {url} answered {(int)response.StatusCode}");
            }

            if (typeof(T) == typeof(string))
            {
                return (T)(object)response.Content;
            }

            // A blank success body gives default, e.g. 0 for int, rather than a parse error.
            return string.IsNullOrWhiteSpace(response.Content) ? default : JsonConvert.DeserializeObject<T>(response.Content, JsonSettings);
        }

        // Allowed codes are checked only after a non-success reply; they skip logging and throwing
        // and return default.
        if (_allowedStatusCodes.Contains(response.StatusCode))
        {
            return default;
        }

        if (_errorLogs)
        {
            _logger.Error($"{method} {url} failed with {(int)response.StatusCode} {response.StatusDescription}", response.ErrorException,
                new { response.Content });
        }

        // An ErrorHandler that returns null falls back to HttpRequestException; status 0, meaning
        // no reply arrived, passes a null status code.
        throw Options.ErrorHandler?.Invoke(response)
              ?? new HttpRequestException($"{method} {url} failed with {(int)response.StatusCode} {response.StatusDescription}",
                  response.ErrorException, response.StatusCode == 0 ? null : response.StatusCode);
    }
}

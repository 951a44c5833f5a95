/*
 * Runs a SAML login in the system browser and receives the token on a local listener.
 * GetAccessToken posts the provider id and an authorize-callback redirect URL to the external
 * login endpoint; the final response URI is the page to open. OpenBrowser listens on localhost
 * port 8084, opens that page and handles requests one at a time. A non-POST request gets an
 * embedded HTML page, and a POST is accepted only when its JSON location value carries this
 * login's state.
 */
#region Usings

using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Web;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl.Dto;
using ScaAppClient.ServiceClients.AccessControl.TokenParser;

#endregion

namespace ScaAppClient.ServiceClients.AccessControl.ExternalAuthentication;

public class SamlAuth : IExternalAuth
{
    #region Private Fields

    private const string ExternalLogin = "identity/externalLogin";
    private readonly IScaAppClientConfiguration _clientConfiguration;
    private readonly IAccessControlTokenParser _accessControlTokenParser;
    private readonly IExtendedLogger _logger;
    private readonly RestSharp.RestClient _restClient;
    /// <summary>
    /// Holds the state of the most recent login; it is compared against incoming callbacks to
    /// reject ones from other logins.
    /// </summary>
    private string? _state;

    #endregion

    #region IExternalAuth Properties

    public string ProviderType => "SAML";
    
    #endregion
    
    #region Private Properties

    private string LocalServer => "http://localhost:8084/";

    #endregion

    #region Constructor

    public SamlAuth(IScaAppClientConfiguration clientConfiguration, IClientProxyService clientProxyService, IAccessControlTokenParser accessControlTokenParser, IExtendedLogger logger)
    {
        _clientConfiguration = clientConfiguration;
        _accessControlTokenParser = accessControlTokenParser;
        _logger = logger;
        _restClient = new RestSharp.RestClient(clientConfiguration.AuthenticationServerUrl);
        if (clientConfiguration.Proxies != null)
        {
            if (clientConfiguration.Proxies.ContainsKey(ProxyType.Http) || clientConfiguration.Proxies.ContainsKey(ProxyType.Https))
            _restClient.Proxy = clientProxyService.GetClientProxy();
        }

        _restClient.AddDefaultHeader("content-type", "application/x-www-form-urlencoded");
    }

    #endregion

    #region IExternalAuth methods

    public async Task<AccessControlToken?> GetAccessToken(AuthenticationProvider authProvider)
    {
        var url = await CreateExternalLogin(authProvider);

        return OpenBrowser(url);
    }

    #endregion

    #region Private methods

    private async Task<string> CreateExternalLogin(AuthenticationProvider authProvider)
    {
        var successRedirectUrl = LocalServer + "#/successLogin?";
        // A fresh state and nonce are generated for each login, and the state must come back
        // unchanged in the callback location.
        var state = Guid.NewGuid().ToString("N");
        _state = state;
        var nonce = Guid.NewGuid().ToString("N");
        // The redirect asks for id_token and token responses and sends the browser to the local
        // success page afterwards.
        var redirectUrl = $"{_clientConfiguration.AuthenticationServerUrl}/identity/connect/authorize" +
                                $"/callback?client_id=ScaApp&redirect_uri={successRedirectUrl}" +
                                $"&response_type=id_token+token&scope=openid+profile+email+sca_api+tenant+sca-permissions+sast-permissions&state={state}&nonce={nonce}";

        var request = new RestRequest(ExternalLogin, Method.POST);
        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        request.AddParameter("redirectUrl", redirectUrl, "application/x-www-form-urlencoded", ParameterType.GetOrPost);
        request.AddParameter("providerid", authProvider.Id, "application/x-www-form-urlencoded", ParameterType.GetOrPost);
        var response = await _restClient.ExecuteAsync(request);
        if (!response.IsSuccessful)
            throw new AuthenticationFailedException(response.StatusCode);

        // The response URI is where the request finally ended; it becomes the page to open.
        return response.ResponseUri!.ToString();
    }

    private AccessControlToken? OpenBrowser(string url)
    {
        AccessControlToken? samlToken = null;
        try
        {
            // Open Browser
            using var listener = new HttpListener();
            // The listener starts before the browser opens, so the first callback cannot arrive
            // while nothing is listening.
            listener.Prefixes.Add(LocalServer);
            listener.Start();
            
            // Shell execution hands the URL to the system's default handler, normally the default
            // browser.
            Process.Start(new ProcessStartInfo { FileName = url, Arguments = url, UseShellExecute = true });
            
            // Handle response
            while (samlToken == null)
            {
                var context = listener.GetContext();
                samlToken = HandleRequest(context);
            }
            listener.Close();
        }
        catch (Exception e)
        {
            _logger.Error("An error occurred while processing the authentication request in the browser.", e);
            throw new AuthenticationFailedException(e);
        }

        return samlToken;
    }

    private static string SamlHtml()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Reads the page served to the browser from a resource embedded in this assembly.
        using var stream = assembly.GetManifestResourceStream("ScaAppClient.ServiceClients.AccessControl.Resources.Comeback.html")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private AccessControlToken? HandleRequest(HttpListenerContext context)
    {
        var writer = new StreamWriter(context.Response.OutputStream);
        // Non-matching POSTs and all other methods return null, so OpenBrowser keeps waiting for
        // the next request.
        if (context.Request.HttpMethod == "POST")  
        {  
            // The Location parameter contains information if the authorization process  
            // was successful and the token needed for the authentication.  
            var jobject = JObject.Parse(GetRequestPostData(context.Request));
            // The location must be a JSON string whose query state equals _state exactly
            // (ordinal); a missing state never matches.
            if (jobject.TryGetValue("location", out var location) && location.Type == JTokenType.String
                && _state != null
                && string.Equals(GetState(location.ToString()), _state, StringComparison.Ordinal))
            {
                var token = _accessControlTokenParser.ParseToken(location.ToString());
                writer.Close();
                context.Response.Close();
                return token;
            }
        } 
        else
        {
            // Any non-POST request, such as the browser arriving at the success URL, receives the
            // embedded HTML page.
            writer.Write(SamlHtml());
        }
        writer.Close();
        context.Response.Close();
        return null;
    }  
   
    private static string? GetState(string location)
    {
        var queryStart = location.IndexOf('?');
        if (queryStart < 0)
            return null;
        return HttpUtility.ParseQueryString(location[(queryStart + 1)..])["state"];
    }

    private static string GetRequestPostData(HttpListenerRequest request)  
    {  
        // A POST without a body yields null, which JObject.Parse rejects, and the login then ends
        // through OpenBrowser's catch.
        if (!request.HasEntityBody)  
        {  
            return null;  
        }  
        using var body = request.InputStream;  
        using var reader = new StreamReader(body, request.ContentEncoding);  
        return reader.ReadToEnd();  
    }  

    #endregion
}

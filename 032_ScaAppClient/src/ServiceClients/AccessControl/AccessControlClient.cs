/*
 * Gets and renews a bearer access token from the authentication server, either with a password
 * grant for username credentials or through an SSO provider in the user's browser.
 * AuthenticateAsync stores the credentials and picks the flow by whether SsoProviderName is empty;
 * GetAuthorizationHeaderAsync and GetAuthorizationTokenAsync return the cached token and rerun
 * that same flow once it has expired. The SSO path lists the tenant's providers, posts an
 * external-login request, opens the returned URI in the default browser and blocks on a local
 * HttpListener until a callback POST carries a token whose state matches the one made for that
 * request. The token, the credentials and the pending state are instance fields shared by all of
 * these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScaAppClient.Exceptions;
using RestClient = RestSharp.RestClient;

namespace ScaAppClient.ServiceClients.AccessControl
{
    /// <inheritdoc />
    public sealed class AccessControlClient : IAccessControlClient
    {
        /// <summary>
        /// Relative to AuthenticationServerUrl, the base address of the rest client; used only by
        /// the password grant.
        /// </summary>
        private const string TokenEndpointPath = "identity/connect/token";

        /// <summary>
        /// The placeholder is filled with the credentials' tenant when the SSO providers are
        /// listed.
        /// </summary>
        private const string AuthenticationProviders = "authenticationproviders/{0}";

        private const string ExternalLogin = "identity/externalLogin";

        /// <summary>
        /// Serves both as the HttpListener prefix and as the base of the redirect_uri sent to the
        /// server, so the two stay in step; HttpListener requires a prefix to end with a slash.
        /// </summary>
        private const string LocalServer = "http://localhost:8084/";

        /// <summary>
        /// Client id of the password grant only; the SSO redirect URL sends its own client id.
        /// </summary>
        private const string ClientId = "sca_resource_owner";

        /// <summary>
        /// Scope shared by the password grant and the SSO authorize URL.
        /// </summary>
        private const string OAuthScope = "sca_api";

        private readonly RestSharp.IRestClient _restClient;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// Null until a flow succeeds; in the SSO flow it is also the exit condition of the
        /// listener loop in OpenBrowser.
        /// </summary>
        private AccessControlToken _accessControlToken;

        /// <summary>
        /// Kept so an expired token can be renewed by replaying AuthenticateAsync with the same
        /// credentials.
        /// </summary>
        private AccessControlCredentials _accessControlCredentials;

        /// <summary>
        /// Random state of the latest external-login request; a browser callback is accepted only
        /// if its state equals this value.
        /// </summary>
        private string _externalLoginState;

        /// <summary>
        /// The scope, state and session_state groups have no "=" in the pattern, so their captures
        /// start with it: for "...&amp;state=abc&amp;session_state=xyz" the state group is "=abc",
        /// which HandleRequest trims to "abc".
        /// </summary>
        private readonly Regex _tokenRegex =
            new Regex(
                "id_token=(?<token>.*)" +
                "&access_token=(?<access_token>.*)" +
                "&token_type=(?<token_type>.*)" +
                "&expires_in=(?<expires_in>.*)" +
                "&scope(?<scope>.*)" +
                "&state(?<state>.*)" +
                "&session_state(?<session_state>.*)");

        /// <summary>
        /// Builds one rest client against the authentication server and reuses it for every request
        /// of this instance.
        /// </summary>
        public AccessControlClient(IScaAppClientConfiguration clientConfiguration,
                                   IClientProxyService clientProxyService,
                                   IExtendedLogger logger)
        {
            _restClient = new RestClient(clientConfiguration.AuthenticationServerUrl);

            // A proxy is set only when the configuration has an Http or Https entry; otherwise the
            // client's default is left as is.
            if (clientConfiguration.Proxies != null &&
                (clientConfiguration.Proxies.ContainsKey(ProxyType.Http) ||
                 clientConfiguration.Proxies.ContainsKey(ProxyType.Https)))
            {
                _restClient.Proxy = clientProxyService.GetClientProxy();
            }

            _restClient.AddDefaultHeader("content-type", "application/x-www-form-urlencoded");
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
        {
            Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);
            // Stored before either flow runs, because a later refresh reads the credentials from
            // this field.
            _accessControlCredentials = accessControlCredentials;

            // Authenticate as resource owner
            if (_accessControlCredentials.SsoProviderName.IsNullOrEmpty())
            {
                await AuthenticateResourceOwnerAsync();
                return;
            }

            // Authenticate through SSO
            _accessControlToken = null;
            // The token was cleared just above because OpenBrowser listens until it is non-null; a
            // leftover token from an earlier login would end the loop before any callback arrived.
            await AuthenticateThroughSso();
        }

        /// <inheritdoc />
        public async Task<(string headerName, string headerValue)> GetAuthorizationHeaderAsync()
        {
            // Renews the token & reauthenticate the client in case it expired
            if (_accessControlToken.IsActive())
            {
                return GenerateTokenAuthorizationHeader();
            }

            // Expired token: authentication reruns with the stored credentials, which for SSO
            // opens the browser again, before the header is built from the new token.
            await RefreshTokenAsync();
            return GenerateTokenAuthorizationHeader();
        }

        /// <inheritdoc />
        public async Task<string> GetAuthorizationTokenAsync()
        {
            // Renews the token & reauthenticate the client in case it expired
            if (_accessControlToken.IsActive())
            {
                return _accessControlToken.AccessToken;
            }

            // Same renewal as for the header; the raw token is returned without the "Bearer "
            // prefix.
            await RefreshTokenAsync();
            return _accessControlToken.AccessToken;
        }

        /// <summary>
        /// Authenticates as resource owner user, relies on <see cref="_accessControlCredentials"/>
        /// </summary>
        private async Task AuthenticateResourceOwnerAsync()
        {
            var request = CreateResourceOwnerGrantRequest(
                _accessControlCredentials.Username,
                _accessControlCredentials.Password,
                _accessControlCredentials.Tenant);

            var response = await _restClient.ExecuteAsync(request);
            // Any non-success status becomes an AuthenticationFailedException carrying only the
            // status code.
            if (!response.IsSuccessful)
            {
                throw new AuthenticationFailedException(response.StatusCode);
            }

            var accessControlToken = JsonConvert.DeserializeObject<AccessControlToken>(response.Content);
            // A response is accepted only with a non-blank access token of type "Bearer";
            // otherwise the raw body goes into the exception message.
            if (accessControlToken.AccessToken.IsNullOrWhitespace() || accessControlToken.TokenType != "Bearer")
            {
                throw new UnexpectedAuthenticationResponseException(response.Content);
            }

            // Assigned only after validation, so a failed attempt does not replace the cached
            // token.
            _accessControlToken = accessControlToken;
        }

        /// <summary>
        /// Refreshes the SCA WS token
        /// </summary>
        private Task RefreshTokenAsync()
        {
            // Renewing is a full new login; there is no separate refresh-token request.
            return AuthenticateAsync(_accessControlCredentials);
        }

        /// <summary>
        /// Creates the request to authenticate as resource owner
        /// </summary>
        private static RestSharp.IRestRequest CreateResourceOwnerGrantRequest(string username, string password, string tenant)
        {
            // Form-encoded OAuth password grant; the default content-type header set in the
            // constructor applies.
            var request = new RestSharp.RestRequest(TokenEndpointPath, RestSharp.Method.POST);
            request.AddParameter("grant_type", "password");
            request.AddParameter("scope", OAuthScope);
            request.AddParameter("client_id", ClientId);
            request.AddParameter("username", username);
            request.AddParameter("password", password);
            // The tenant is passed as an acr value of the form "Tenant:<name>".
            request.AddParameter("acr_values", $"Tenant:{tenant}");
            return request;
        }

        /// <summary>
        /// Generates the authorization header
        /// </summary>
        private (string headerName, string headerValue) GenerateTokenAuthorizationHeader()
        {
            // Dereferences the cached token, so it relies on a prior successful authentication.
            return ("Authorization", $"Bearer {_accessControlToken.AccessToken}");
        }

        /// <summary>
        /// Authenticate through a SSO provider
        /// </summary>
        private async Task AuthenticateThroughSso()
        {
            try
            {
                // The first provider that is active, external and whose name matches
                // SsoProviderName ignoring case is chosen.
                var authProviders = await GetAuthenticationProviders();

                // Check if the selected SSO authentication scheme exists in the server
                var selectedProvider = authProviders.FirstOrDefault(
                    a => a.Active &&
                         a.IsExternal &&
                         a.Name.Equals(_accessControlCredentials.SsoProviderName,
                                       StringComparison.InvariantCultureIgnoreCase));

                if (selectedProvider == null)
                {
                    throw new AuthenticationFailedException("SSO provider not found!");
                }

                var restRequest = CreateExternalLoginRequest(selectedProvider.Id);
                var restResponse = await _restClient.ExecuteAsync(restRequest);
                if (!restResponse.IsSuccessful)
                {
                    throw new AuthenticationFailedException(restResponse.StatusCode);
                }

                // The URI the response finally came from is what the user's browser opens.
                OpenBrowser(restResponse.ResponseUri.ToString());
            }
            catch (AuthenticationFailedException)
            {
                // Rethrown as is so the specific message is kept and the error is not logged and
                // wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and wrapped, so callers see only
                // AuthenticationFailedException from this flow.
                _logger.Error("An error occurred while authentication through sso.", ex);
                throw new AuthenticationFailedException(ex);
            }
        }

        /// <summary>
        /// Generates the auth request to open on the browser
        /// </summary>
        private RestSharp.RestRequest CreateExternalLoginRequest(int authProviderId)
        {
            // Generate the state and the nonce for the request.
            var state = Guid.NewGuid().ToString("N");
            var nonce = Guid.NewGuid().ToString("N");
            // Remembered here so HandleRequest can match the callback to this very request; a new
            // request replaces it.
            _externalLoginState = state;

            // Authorize callback URL asking for both id_token and access token, redirected to the
            // local server's successLogin route with this request's state and nonce.
            var redirectUrl = $"{_restClient.BaseUrl}identity/connect/authorize/callback?client_id=ScaApp" +
                              $"&redirect_uri={LocalServer}#/successLogin?" +
                              $"&response_type=id_token+token" +
                              $"&scope=openid+profile+email+{OAuthScope}+tenant+sca-permissions+sast-permissions" +
                              $"&state={state}&nonce={nonce}";

            var request = new RestSharp.RestRequest(ExternalLogin, RestSharp.Method.POST);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            // Both values go in the body as form fields rather than as query parameters.
            request.AddParameter("redirectUrl", redirectUrl, "application/x-www-form-urlencoded", RestSharp.ParameterType.RequestBody);
            request.AddParameter("providerid", authProviderId, "application/x-www-form-urlencoded", RestSharp.ParameterType.RequestBody);

            return request;
        }

        /// <summary>
        /// Gets the available authentication providers
        /// </summary>
        private async Task<List<AuthenticationProvider>> GetAuthenticationProviders()
        {
            // The provider list is requested per tenant, for example
            // "authenticationproviders/acme" for tenant "acme".
            var request = new RestSharp.RestRequest(string.Format(AuthenticationProviders, _accessControlCredentials.Tenant), RestSharp.Method.GET);
            var response = await _restClient.ExecuteAsync(request);

            if (!response.IsSuccessful)
            {
                throw new AuthenticationFailedException(response.StatusCode);
            }

            // The body is read as a JSON array of providers; the caller filters it.
            return JsonConvert.DeserializeObject<List<AuthenticationProvider>>(response.Content);
        }

        /// <summary>
        /// Open the browser to proceed with the authentication
        /// </summary>
        private void OpenBrowser(string url)
        {
            HttpListener server = null;
            try
            {
                // Create the server to receive the callback after the user logs in
                server = new HttpListener();
                // The listener is started before the browser opens so the redirect cannot arrive
                // with nobody listening.
                server.Prefixes.Add(LocalServer);
                server.Start();

                // Opens the default browser
                var processStartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    Arguments = url,
                    FileName = url
                };

                // With shell execute the URL is handed to the system's default handler, normally
                // the browser.
                Process.Start(processStartInfo);

                // The code stops here, listening for an HTTP request
                // It is necessary to keep the stream open
                // ReSharper disable once UnusedVariable
                // ReSharper disable once LoopVariableIsNeverChanged
                while (_accessControlToken == null)
                {
                    // GetContext blocks this thread until a request arrives; each request is
                    // handled in turn, and only a valid POST callback sets the token and ends the
                    // loop.
                    var context = server.GetContext();
                    HandleRequest(context);
                }

                // Close the connection after the jwt is generated
                server.Close();
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred while processing the authentication request in the browser.", ex);
                throw new AuthenticationFailedException(ex);
            }
            finally
            {
                // Releases the port even when the loop or the browser launch throws.
                server?.Close();
            }
        }

        /// <summary>
        /// Gets the html page to return when everything is done
        /// </summary>
        private static string SamlHtml()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name must match the embedded file's namespace path; if no resource is
            // found the stream is null and the reader constructor throws.
            const string resourceName = "ScaAppClient.ServiceClients.AccessControl.Resources.Comeback.html";

            var response = string.Empty;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                response = reader.ReadToEnd();
            }

            return response;
        }

        /// <summary>
        /// Handles the http requests
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            // The writer wraps the response stream, so closing it later flushes the page for GET
            // requests.
            var sw = new StreamWriter(context.Response.OutputStream);

            // If the current request to the server is a POST request,
            // it means that it is being called by the AccessControl
            if (context.Request.HttpMethod == "POST")
            {
                // A POST body is expected to be a JSON object whose "location" string holds the
                // token fragment.
                var json = GetRequestPostData(context.Request);
                var jObject = JObject.Parse(json);
                if (jObject.TryGetValue("location", out JToken locationNode) &&
                    locationNode.Type == JTokenType.String)
                {
                    // Only the first match is used; the location must contain every group in the
                    // pattern, in that order, to match.
                    var match = _tokenRegex.Matches(locationNode.ToString()).FirstOrDefault();
                    // The state is compared ordinally after trimming its leading "=", so a
                    // callback from any other login request is ignored.
                    if (match != null && match.Success &&
                        _externalLoginState != null &&
                        string.Equals(match.Groups["state"].Value.TrimStart('='), _externalLoginState, StringComparison.Ordinal))
                    {
                        // ExpiresIn in seconds is turned by the token's setter into an expiry time
                        // from now, for example "3600" gives one hour.
                        _accessControlToken = new AccessControlToken
                        {
                            AccessToken = match.Groups["access_token"].Value,
                            ExpiresIn = double.Parse(match.Groups["expires_in"].Value),
                            TokenType = match.Groups["token_type"].Value
                        };
                    }
                }
            }

            // If the current request is a GET request
            // it means that the successfull login redirect from authserver
            else
            {
                // Any non-POST request, such as the browser's redirect after login, gets the
                // embedded HTML page.
                sw.Write(SamlHtml());
            }

            // Close the client connection
            sw.Close();
            // Closing the response completes each request, including POSTs that get an empty body.
            context.Response.OutputStream.Close();
            context.Response.Close();
        }

        /// <summary>
        /// Parses the POST content
        /// </summary>
        private static string GetRequestPostData(HttpListenerRequest request)
        {
            // Without a body null is returned.
            if (!request.HasEntityBody)
            {
                return null;
            }

            // The body is decoded with the encoding the request declares.
            using (var body = request.InputStream)
            using (var reader = new StreamReader(body, request.ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

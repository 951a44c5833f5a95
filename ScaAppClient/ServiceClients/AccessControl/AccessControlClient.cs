/*
 * Authenticates against the access-control server and hands out bearer tokens to other clients.
 * AuthenticateAsync stores the credentials and then takes one of two paths: an OAuth password
 * grant posted to the token endpoint, or SSO, where the tenant's provider list is fetched and the
 * matching IExternalAuth strategy obtains the token. The header and token getters return the
 * stored token while it still has time left and refresh it first otherwise. Refreshing replays a
 * saved callback URL with its cookies when a strategy supplied them, and falls back to full
 * re-authentication otherwise or on any failure.
 */
#region Usings

using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Newtonsoft.Json;
using RestSharp;
using Peldera.Infra;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl.Dto;
using ScaAppClient.ServiceClients.AccessControl.ExternalAuthentication;
using ScaAppClient.ServiceClients.AccessControl.TokenParser;

#endregion

namespace ScaAppClient.ServiceClients.AccessControl;

public sealed class AccessControlClient : IAccessControlClient
{
    #region Private fields

    private const string TokenEndpointPath = "identity/connect/token";
    private const string AuthenticationProviders = "authenticationproviders/{0}";
    private const string ClientId = "sca_resource_owner";
    private const string OAuthScope = "sca_api";

    private readonly RestSharp.IRestClient _restClient;
    private readonly IEnumerable<IExternalAuth> _accessControlAuths;
    private readonly IAccessControlTokenParser _tokenParser;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// The current token and the credentials it came from. AuthenticateAsync sets both and every
    /// refresh reuses them, so AuthenticateAsync must run before the getters.
    /// </summary>
    private AccessControlToken? _accessControlToken;
    private AccessControlCredentials _accessControlCredentials;

    #endregion

    #region Constructor

    public AccessControlClient(IEnumerable<IExternalAuth> accessControlAuths, IScaAppClientConfiguration clientConfiguration, IClientProxyService clientProxyService, IAccessControlTokenParser tokenParser, IExtendedLogger logger)
    {
        _restClient = new RestSharp.RestClient(clientConfiguration.AuthenticationServerUrl);
        if (clientConfiguration.Proxies != null)
        {
            // The proxy is applied only when an HTTP or HTTPS proxy entry is configured.
            if (clientConfiguration.Proxies.ContainsKey(ProxyType.Http) || clientConfiguration.Proxies.ContainsKey(ProxyType.Https))
                _restClient.Proxy = clientProxyService.GetClientProxy();
        }

        _restClient.AddDefaultHeader("content-type", "application/x-www-form-urlencoded");
        _accessControlAuths = accessControlAuths;
        _tokenParser = tokenParser;
        _logger = logger;
    }

    #endregion

    #region Public methods

    public async Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
    {
        Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);
        _accessControlCredentials = accessControlCredentials;

        // A null or empty SsoProviderName selects the username/password grant; any other value
        // selects SSO.
        if (_accessControlCredentials.SsoProviderName.IsNullOrEmpty())
            await AuthenticateResourceOwnerAsync();
        else
            await AuthenticateThroughSso();
    }

    public async Task<(string HeaderKey, string HeaderValue)> GetAuthorizationHeaderAsync()
    {
        // Only an expired token triggers a refresh; a token about to expire is still returned as
        // is.
        if (_accessControlToken.IsActive())
            return GenerateTokenAuthorizationHeader();

        await RefreshTokenAsync();
        return GenerateTokenAuthorizationHeader();
    }

    public async Task<string> GetAuthorizationTokenAsync()
    {
        if (_accessControlToken.IsActive())
            return _accessControlToken!.AccessToken;

        await RefreshTokenAsync();
        return _accessControlToken!.AccessToken;
    }

    #endregion

    #region Private methods

    private async Task AuthenticateResourceOwnerAsync()
    {
        // Create the HTTP request
        var request = CreateResourceOwnerGrantRequest(
            _accessControlCredentials.Username,
            _accessControlCredentials.Password,
            _accessControlCredentials.Tenant);

        // Execute request
        var response = await _restClient.ExecuteAsync(request);
        if (!response.IsSuccessful)
            throw new AuthenticationFailedException(response.StatusCode);

        // Parse response
        var accessToken = JsonConvert.DeserializeObject<AccessControlToken>(response.Content!);
        // The response is rejected unless it has a non-blank access token and a token type of
        // exactly "Bearer" (case-sensitive).
        if (accessToken.AccessToken.IsNullOrWhitespace()
        || accessToken.TokenType != "Bearer")
            throw new UnexpectedAuthenticationResponseException(response.Content!);

        _accessControlToken = accessToken;
    }

    private async Task RefreshTokenAsync()
    {
        // Tokens from the password grant never carry a refresh URL or cookies, because JSON
        // ignores those properties and they default to empty. Such tokens therefore always
        // re-authenticate here.
        if (string.IsNullOrWhiteSpace(_accessControlToken.RefreshTokenUrl)
            || !_accessControlToken.Cookies.Any())
        {
            await AuthenticateAsync(_accessControlCredentials);
            return;
        }

        // Create the HTTP request
        try
        {
            _logger.Debug("Trying to refresh authentication token automatically");
            var request = new RestRequest(_accessControlToken.RefreshTokenUrl);
                // The cookies captured at login are attached to the replayed request.
                foreach (var cookie in _accessControlToken.Cookies)
                    request.AddCookie(cookie.Key, cookie.Value);

            // Execute request
            var response = await _restClient.ExecuteAsync(request);

            if (response.IsSuccessful)
            {
                // The token is parsed from the final response URI. This new token has an empty
                // refresh URL and no cookies, so the next refresh goes through full
                // re-authentication.
                _accessControlToken = _tokenParser.ParseToken(response.ResponseUri!.ToString());
                return;
            }
            _logger.Warning($"Could not refresh authentication token automatically");
            await AuthenticateAsync(_accessControlCredentials);
        }
        catch (Exception)
        {
            _logger.Error("An exception occured while refreshing authentication token");
            await AuthenticateAsync(_accessControlCredentials);
        }
    }

    /// <summary>
    /// Builds a form-encoded OAuth password-grant request. The tenant goes into acr_values, so
    /// tenant "demo" becomes "Tenant:demo".
    /// </summary>
    private static IRestRequest CreateResourceOwnerGrantRequest(string username, string password, string tenant)
    {
        var request = new RestRequest(TokenEndpointPath, Method.POST);
        request.AddParameter("grant_type", "password");
        request.AddParameter("scope", OAuthScope);
        request.AddParameter("client_id", ClientId);
        request.AddParameter("username", username);
        request.AddParameter("password", password);
        request.AddParameter("acr_values", "Tenant:" + tenant);
        return request;
    }

    private (string HeaderKey, string HeaderValue) GenerateTokenAuthorizationHeader()
    {
        return ("Authorization", "Bearer " + _accessControlToken!.AccessToken);
    }

    #endregion

    #region Sso token

    private async Task AuthenticateThroughSso()
    {
        try
        {
            var authProviders = await GetAuthenticationProviders();

            // Only an active, external provider whose name equals SsoProviderName, ignoring case,
            // is used; the first such match wins.
            var authProvider = authProviders.FirstOrDefault(a => a.Active && a.IsExternal && 
                                                                 a.Name.Equals(_accessControlCredentials.SsoProviderName, StringComparison.InvariantCultureIgnoreCase));

            if (authProvider == null)
                throw new AuthenticationFailedException("SSO provider not found!");

            // The strategy is chosen by comparing each IExternalAuth.ProviderType with the
            // provider's type, ignoring case. A provider without a type matches none.
            var authStrategy = _accessControlAuths.FirstOrDefault(x => x.ProviderType.Equals(authProvider.ProviderType, StringComparison.InvariantCultureIgnoreCase));

            if (authStrategy == null)
                throw new SsoNotSupportedException(_accessControlCredentials.SsoProviderName!, authProvider.ProviderType);

            _accessControlToken = await authStrategy.GetAccessToken(authProvider);
        }
        catch (AuthenticationFailedException)
        {
            throw;
        }
        catch (SsoNotSupportedException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.Error("An error occurred while authentication through sso.", e, null);
            throw new AuthenticationFailedException(e);
        }
    }

    private async Task<List<AuthenticationProvider>?> GetAuthenticationProviders()
    {
        // The tenant is placed into the path, so tenant "demo" requests
        // authenticationproviders/demo.
        var request = new RestRequest(string.Format(AuthenticationProviders, _accessControlCredentials.Tenant), Method.GET);
        // Execute request
        var response = await _restClient.ExecuteAsync(request);
        if (!response.IsSuccessful)
            throw new AuthenticationFailedException(response.StatusCode);

        // Parse response
        return JsonConvert.DeserializeObject<List<AuthenticationProvider>>(response.Content!);
    }

    #endregion
}

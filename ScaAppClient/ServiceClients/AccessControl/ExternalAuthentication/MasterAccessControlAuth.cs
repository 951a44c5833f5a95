/*
 * Obtains a token by driving a Chromium browser through the web portal's login with
 * PuppeteerSharp. GetAccessToken launches the browser, enters the configured tenant and clicks the
 * SSO button. It then intercepts requests to capture the authorize-callback URL and cookie header
 * while the user finishes logging in. Once the app element appears, the token is parsed from the
 * page URL and the captured values are attached so AccessControlClient can refresh later. The
 * browser is closed whether login succeeds or not, and every failure surfaces as
 * AuthenticationFailedException.
 */
#region Usings

using Peldera.Logging.Abstractions.Interfaces;
using PuppeteerSharp;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl.Dto;
using ScaAppClient.ServiceClients.AccessControl.TokenParser;

#endregion

namespace ScaAppClient.ServiceClients.AccessControl.ExternalAuthentication;

public class MasterAccessControlAuth : IExternalAuth
{
    #region Injected Services

    private readonly IScaAppClientConfiguration _clientConfiguration;
    private readonly IAccessControlTokenParser _accessControlTokenParser;
    private readonly IExtendedLogger _logger;

    #endregion

    #region IExternalAuth Properties

    public string ProviderType => "MasterAccessControl";

    #endregion

    #region Constructor

    public MasterAccessControlAuth(IScaAppClientConfiguration clientConfiguration, IAccessControlTokenParser accessControlTokenParser, IExtendedLogger logger)
    {
        _clientConfiguration = clientConfiguration;
        _accessControlTokenParser = accessControlTokenParser;
        _logger = logger;
    }

    #endregion

    #region IExternalAuth methods

    public async Task<AccessControlToken?> GetAccessToken(AuthenticationProvider authProvider)
    {
        IBrowser? browser = null;
        try
        {
            browser = await LaunchBrowser();

            // Each element wait may take up to five minutes, which bounds how long each login step
            // can take.
            var waitForOptions = new WaitForSelectorOptions { Timeout = 5 * 60 * 1000 /* 5 minutes */ };

            var authenticationInfo = await Authenticate(browser, waitForOptions);
            var accessControlToken = _accessControlTokenParser.ParseToken(authenticationInfo.UrlWithToken);
            accessControlToken.RefreshTokenUrl = authenticationInfo.RefreshTokenUrl;
            accessControlToken.Cookies = ParseCookies(authenticationInfo.Cookies);
            return accessControlToken;
        }
        catch (Exception e)
        {
            _logger.Error("An error occurred while processing the authentication request in the browser.", e);
            throw new AuthenticationFailedException(e.Message, e);
        }
        finally
        {
            if (browser != null)
                await browser.CloseAsync();
        }
    }

    /// <summary>
    /// Splits on ';' and then on the first '=', so "a=1; b=x=y" gives a→1 and b→x=y. Pieces without
    /// '=', such as an empty string, are skipped with a warning, and a repeated name makes Add
    /// throw.
    /// </summary>
    private Dictionary<string, string> ParseCookies(string authenticationCookies)
    {
        var cookies = new Dictionary<string, string>();
        foreach (var cookie in authenticationCookies.Split(";"))
        {
            var keyAndValue = cookie.Split("=", 2);
            if (keyAndValue.Length != 2)
            {
                _logger.Warning($"Could not parse cookie: {cookie}");
                continue;
            }
            cookies.Add(keyAndValue[0].Trim(), keyAndValue[1].Trim());
        }

        return cookies;
    }

    /// <summary>
    /// Login to the MasterAccessControl web portal
    /// </summary>
    /// <param name="browser">a web browser to use</param>
    /// <param name="waitForOptions">timeouts for waiting for elements on a web page</param>
    private async Task<AuthenticationInfo> Authenticate(IBrowser browser, WaitForSelectorOptions waitForOptions)
    {
        var pages = await browser.PagesAsync();
        // The first tab of the freshly launched browser is reused for the login.
        var page = pages.First();
        await page.GoToAsync($"{_clientConfiguration.ScaAppUrl}");
        var tenantInput = await page.WaitForSelectorAsync($"#txtTenant", waitForOptions);
        await tenantInput.TypeAsync(_clientConfiguration.Account);

        var submitButton = await page.WaitForSelectorAsync($"#btnLoginSubmit", waitForOptions);
        await submitButton.ClickAsync();

        var ssoButton = await page.WaitForSelectorAsync($"button[name='providerid']", waitForOptions);
        // The click and the navigation wait run together so the navigation the click starts cannot
        // finish before the wait begins.
        await Task.WhenAll(
            ssoButton.ClickAsync(),
            page.WaitForNavigationAsync(new NavigationOptions { WaitUntil = new[] { WaitUntilNavigation.Networkidle0 } })
        );

        var cookies = string.Empty;
        var tokenRefreshUrl = string.Empty;
        // Interception is switched on only after the SSO navigation. From then on every request
        // must be continued, or the page would stall.
        await page.SetRequestInterceptionAsync(true);
        page.Request += async (_, e) =>
        {
            // Only the authorize callback on the authentication server is recorded. If it never
            // passes, the refresh URL and cookies stay empty.
            if (e.Request.Url.Contains(_clientConfiguration.AuthenticationServerUrl)
                && e.Request.Url.Contains("identity/connect/authorize/callback?"))
            {
                cookies = e.Request.Headers["cookie"];
                tokenRefreshUrl = e.Request.Url;
            }

            await e.Request.ContinueAsync();
        };
        // At this moment the page URL must contain the token fields, otherwise ParseToken throws.
        await page.WaitForSelectorAsync($"#app", waitForOptions);
        return new AuthenticationInfo()
        {
            UrlWithToken = page.Url,
            RefreshTokenUrl = tokenRefreshUrl,
            Cookies = cookies,
        };
    }

    /// <summary>
    /// Downloads a fixed Chromium revision into .local-chromium under the user profile and launches
    /// it with a visible window.
    /// </summary>
    private async Task<IBrowser> LaunchBrowser()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var chromiumPath = Path.Combine(userProfile, ".local-chromium");
        _logger.Info($"Downloading browser to: {chromiumPath}");

        var browserOptions = new BrowserFetcherOptions
        {
            Path = chromiumPath
        };

        var browserFetcher = new BrowserFetcher(browserOptions);
        await browserFetcher.DownloadAsync("1069273");

        return await Puppeteer.LaunchAsync(new LaunchOptions
        {
            Headless = false,
            ExecutablePath = browserFetcher.GetExecutablePath("1069273")
        });
    }

    private sealed class AuthenticationInfo
    {
        public string UrlWithToken { get; init; }
        public string RefreshTokenUrl { get; init; }
        public string Cookies { get; init; }
    }

    #endregion
}

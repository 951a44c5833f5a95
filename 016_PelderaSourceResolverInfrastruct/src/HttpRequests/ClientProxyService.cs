/*
 * Builds a WebProxy from the proxy settings in the scan arguments, which are read once at
 * construction. GetClientProxy returns null when there is no HTTP or HTTPS proxy entry. Otherwise
 * it takes an entry from GetProxyVariables, turns it into a proxy URI, and adds credentials only
 * when both user and password are non-empty. Any failure while building the proxy is logged and
 * rethrown.
 */
using System;
using System.Net;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public sealed class ClientProxyService : IClientProxyService
{
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    public ClientProxyService(IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
    }

    /// <summary>
    /// Gets the proxy associated with the provided argument to use, null if the connection wasn't configured.
    /// </summary>
    /// <returns>A configured proxy or null.</returns>
    /// <exception cref="System.Exception">when the proxy could not be configured.</exception>
    public WebProxy? GetClientProxy()
    {
        if (_scanArguments?.Proxies is null || (!_scanArguments.Proxies.ContainsKey(ProxyType.HTTP) && !_scanArguments.Proxies.ContainsKey(ProxyType.HTTPS)))
        {
            return null;
        }

        try
        {
            var proxy = GetProxyVariables();
            var result = new WebProxy(new Uri($"{(proxy.Host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || proxy.Host.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? proxy.Host : $"http://{proxy.Host}")}:{proxy.Port}"));
            if (!string.IsNullOrEmpty(proxy.User) && !string.IsNullOrEmpty(proxy.Password))
            {
                result.Credentials = new NetworkCredential(proxy.User, proxy.Password);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("An error occurred while configuring the proxy!", ex);
            throw;
        }
    }

    private Proxy GetProxyVariables()
    {
        // When both entries exist, the HTTPS entry wins.
        return _scanArguments.Proxies.ContainsKey(ProxyType.HTTPS)
            ? _scanArguments.Proxies[ProxyType.HTTPS]
            : _scanArguments.Proxies[ProxyType.HTTP];
    }
}

/*
 * Turns the scan's proxy settings into environment variables for pip commands, yielding either an
 * empty dictionary or a single https_proxy entry.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Pip.Proxy;

internal sealed class PipProxyBuilder : IPipProxyBuilder
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
    {
        var result = new Dictionary<string, string>();

        var defaultProxy = GetDefaultProxy(proxies);
        if (defaultProxy == null)
            return result;

        var proxyUrl = BuildProxyUrl(defaultProxy);

        if (string.IsNullOrEmpty(proxyUrl))
            return result;

        result["https_proxy"] = proxyUrl;
        return result;
    }

    private Infrastructure.HttpRequests.Proxy? GetDefaultProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        // An Https proxy takes precedence over an All proxy; with neither present, no proxy
        // variables are produced.
        if (scanArgumentsProxies.ContainsKey(ProxyType.Https))
            return scanArgumentsProxies[ProxyType.Https];

        if (scanArgumentsProxies.ContainsKey(ProxyType.All))
            return scanArgumentsProxies[ProxyType.All];

        return null;
    }

    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);

        // Escaping keeps characters such as '@' or ':' in credentials from being read as URL
        // separators, so "p@ss" becomes "p%40ss".
        return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

/*
 * Turns the scan's proxy settings into environment variables for pip. The Https proxy is
 * preferred, then the Http one, and its URL is stored under https_proxy only. With neither proxy,
 * the map is empty.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Pip.Proxy;

internal sealed class PipProxyBuilder : IPipProxyBuilder, IProxyBuilder<IDictionary<string, string>>
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, SourceResolver.Infrastructure.HttpRequests.Proxy> proxies)
    {
        var result = new Dictionary<string, string>();

        var finalProxy = GetDefaultProxy(proxies);

        if (finalProxy == null)
        {
            return result;
        }

        var url = BuildProxyUrl(finalProxy);

        if (string.IsNullOrEmpty(url))
        {
            return result;
        }

        // Only https_proxy is set, even when the Http entry was chosen.
        result["https_proxy"] = url;
        return result;
    }

    private SourceResolver.Infrastructure.HttpRequests.Proxy GetDefaultProxy(IDictionary<ProxyType, SourceResolver.Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        if (scanArgumentsProxies.ContainsKey(ProxyType.Https))
        {
            return scanArgumentsProxies[ProxyType.Https];
        }

        if (scanArgumentsProxies.ContainsKey(ProxyType.Http))
        {
            return scanArgumentsProxies[ProxyType.Http];
        }

        return null;
    }

    private string BuildProxyUrl(SourceResolver.Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }

        return string.Format(ProxyWithAuth, System.Uri.EscapeDataString(proxyData.User), System.Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

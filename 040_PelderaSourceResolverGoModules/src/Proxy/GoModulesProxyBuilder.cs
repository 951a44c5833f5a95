/*
 * Turns the scan's proxy settings into a dictionary with at most one https_proxy entry. The Scan
 * proxy is preferred over the Tool proxy, and with neither present the dictionary comes back
 * empty.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.GoModules;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.GoModules.Proxy;

public sealed class GoModulesProxyBuilder : IGoModulesProxyBuilder, IProxyBuilder<IDictionary<string, string>>
{
    private const string ProxyNoAuth = "http://{0}:{1}";

    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public IDictionary<string, string> GetProxy(IDictionary<SourceResolver.Infrastructure.HttpRequests.ProxyType, SourceResolver.Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        var proxies = new Dictionary<string, string>();

        var defaultProxy = GetDefaultProxy(scanArgumentsProxies);

        if (defaultProxy is null)
        {
            return proxies;
        }

        var proxyUrl = BuildProxyUrl(defaultProxy);
        if (string.IsNullOrEmpty(proxyUrl))
        {
            return proxies;
        }
        proxies["https_proxy"] = proxyUrl;

        return proxies;
    }

    private SourceResolver.Infrastructure.HttpRequests.Proxy? GetDefaultProxy(IDictionary<SourceResolver.Infrastructure.HttpRequests.ProxyType, SourceResolver.Infrastructure.HttpRequests.Proxy> proxies)
    {
        // Scan wins when both are present; Tool is used only when Scan is missing.
        if (proxies.ContainsKey(SourceResolver.Infrastructure.HttpRequests.ProxyType.Scan))
        {
            return proxies[SourceResolver.Infrastructure.HttpRequests.ProxyType.Scan];
        }
        
        if (proxies.ContainsKey(SourceResolver.Infrastructure.HttpRequests.ProxyType.Tool))
        {
            return proxies[SourceResolver.Infrastructure.HttpRequests.ProxyType.Tool];
        }

        return null;
    }
    private string? BuildProxyUrl(SourceResolver.Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }

        return string.Format(ProxyWithAuth, System.Uri.EscapeDataString(proxyData.User), System.Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

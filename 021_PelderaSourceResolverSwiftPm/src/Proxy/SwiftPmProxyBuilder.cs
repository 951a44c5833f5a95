using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.SwiftPm.Proxy;

public sealed class SwiftPmProxyBuilder : ISwiftPmProxyBuilder
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    /// <summary>
    /// Used only when both user and password are non-empty; otherwise the credentials are dropped
    /// and the no-auth form is used.
    /// </summary>
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
    {
        var parameters = new Dictionary<string, string>();
        var proxy = GetDefaultProxy(proxies);

        if (proxy == null)
        {
            return parameters;
        }

        var url = BuildProxyUrl(proxy);
        if (string.IsNullOrEmpty(url))
        {
            return parameters;
        }

        parameters["https_proxy"] = url;

        return parameters;
    }

    private static Infrastructure.HttpRequests.Proxy GetDefaultProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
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

    private static string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }

        return string.Format(ProxyWithAuth, System.Uri.EscapeDataString(proxyData.User), System.Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

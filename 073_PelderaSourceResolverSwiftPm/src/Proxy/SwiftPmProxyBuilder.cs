/*
 * Turns the scan's proxy settings into a name-to-value map for Swift whose only possible entry is
 * https_proxy. GetProxy picks the HTTPS proxy, falling back to the HTTP one, and formats it as an
 * http URL with or without credentials.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System.Collections.Generic;

namespace Peldera.SourceResolver.SwiftPm.Proxy;

public sealed class SwiftPmProxyBuilder : ISwiftPmProxyBuilder
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    /// <summary>
    /// Returns an empty map when no HTTPS or HTTP proxy is given or the built URL is empty;
    /// otherwise exactly one entry.
    /// </summary>
    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
    {
        var listToReturn = new Dictionary<string, string>();
        var proxyData = GetDefaultProxy(proxies);

        if (proxyData is null)
            return listToReturn;

        var swiftProxy = BuildProxyUrl(proxyData);

        if (string.IsNullOrEmpty(swiftProxy))
            return listToReturn;

        listToReturn["https_proxy"] = swiftProxy;

        return listToReturn;
    }

    /// <summary>
    /// Https wins over Http when both keys exist; null means neither is present, and any other key
    /// is ignored.
    /// </summary>
    private Infrastructure.HttpRequests.Proxy GetDefaultProxy(IDictionary<Infrastructure.HttpRequests.ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        if (scanArgumentsProxies.ContainsKey(Infrastructure.HttpRequests.ProxyType.Https))
            return scanArgumentsProxies[Infrastructure.HttpRequests.ProxyType.Https];

        if (scanArgumentsProxies.ContainsKey(Infrastructure.HttpRequests.ProxyType.Http))
            return scanArgumentsProxies[Infrastructure.HttpRequests.ProxyType.Http];

        return null;
    }

    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        return string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password)
            ? string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port)
            : string.Format(ProxyWithAuth, proxyData.User, proxyData.Password, proxyData.Host, proxyData.Port);
    }
}

/*
 * Converts the scan's configured proxies into proxy URL settings for pod install. An HTTPS proxy
 * is preferred over an HTTP one, and the chosen URL is stored under both https_proxy and
 * all_proxy. With neither proxy configured, the returned map is empty.
 */
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.CocoaPods.Proxy;

public sealed class CocoaPodsProxyBuilder : ICocoaPodsProxyBuilder
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
    {
        var result = new Dictionary<string, string>();

        var proxyData = GetDefaultProxy(proxies);

        if (proxyData is null)
        {
            return result;
        }

        var proxyUrl = BuildProxyUrl(proxyData);

        if (string.IsNullOrEmpty(proxyUrl))
        {
            return result;
        }

        result["https_proxy"] = proxyUrl;
        result["all_proxy"] = proxyUrl;

        return result;
    }

    private Infrastructure.HttpRequests.Proxy GetDefaultProxy(
        IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        if (scanArgumentsProxies.ContainsKey(ProxyType.HTTPS))
        {
            return scanArgumentsProxies[ProxyType.HTTPS];
        }

        if (scanArgumentsProxies.ContainsKey(ProxyType.HTTP))
        {
            return scanArgumentsProxies[ProxyType.HTTP];
        }

        return null;
    }

    private static string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }

        return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

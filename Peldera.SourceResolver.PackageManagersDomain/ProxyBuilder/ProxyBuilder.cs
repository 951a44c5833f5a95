/*
 * Turns proxy settings into either a proxy URL or a line of JVM system-property flags. GetProxy
 * prefers the Https entry and falls back to Http. The other two public methods read one entry
 * each, and each path returns an empty string when there is nothing to format.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

public sealed class ProxyBuilder : IProxyBuilder
{
    private const string UrlProxy = "http://{0}:{1}";
    private const string UrlProxyWithAuth = "http://{0}:{1}@{2}:{3}";
    private const string JvmFlagsProxy = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";

    private const string JvmFlagsProxyWithAuth =
        "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1} -Dhttps.proxyUser={2} -Dhttps.proxyPassword={3}";

    public string GetProxy(IDictionary<ProxyType, Proxy> proxies, bool jvm = false)
    {
        // Returns an empty string when IsNullOrEmpty reports no entries. A null default proxy,
        // when neither key is present, also ends as empty in the private GetProxy.
        return proxies.IsNullOrEmpty() ? string.Empty : GetProxy(GetDefaultProxyData(proxies), jvm);
    }

    public string GetHttpsProxy(IDictionary<ProxyType, Proxy> proxies, bool jvm = false)
    {
        return proxies.IsNullOrEmpty() || !proxies.TryGetValue(ProxyType.Https, out var proxy) ? string.Empty : GetProxy(proxy, jvm);
    }

    public string GetHttpProxy(IDictionary<ProxyType, Proxy> proxies, bool jvm = false)
    {
        return proxies.IsNullOrEmpty() || !proxies.TryGetValue(ProxyType.Http, out var proxy) ? string.Empty : GetProxy(proxy, jvm);
    }

    private static string GetProxy(Proxy proxyData, bool jvm = false)
    {
        if (proxyData is null) return string.Empty;

        var proxyArg = jvm ? BuildProxyJvmFlags(proxyData) : BuildProxyUrl(proxyData);

        if (string.IsNullOrEmpty(proxyArg)) return string.Empty;

        return proxyArg;
    }

    private static Proxy? GetDefaultProxyData(IDictionary<ProxyType, Proxy> proxies)
    {
        if (proxies.TryGetValue(ProxyType.Https, out var httpsProxyData))
        {
            return httpsProxyData;
        }

        if (!proxies.TryGetValue(ProxyType.Http, out var httpProxyData))
        {
            return null;
        }

        return httpProxyData;
    }

    private static string BuildProxyUrl(Proxy proxyData)
    {
        return string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password) ?
            string.Format(UrlProxy, proxyData.Host, proxyData.Port) :
            string.Format(UrlProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }

    /// <summary>
    /// The same credential rule applies, but the values go in unescaped, as separate -D flags.
    /// </summary>
    private static string BuildProxyJvmFlags(Proxy proxyData)
    {
        return string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password) ?
            string.Format(JvmFlagsProxy, proxyData.Host, proxyData.Port) :
            string.Format(JvmFlagsProxyWithAuth, proxyData.Host, proxyData.Port, proxyData.User, proxyData.Password);
    }
}

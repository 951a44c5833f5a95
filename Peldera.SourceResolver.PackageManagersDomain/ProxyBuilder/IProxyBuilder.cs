/*
 * Turns a map of proxy types to proxies into a general, HTTP or HTTPS proxy string, with an
 * optional JVM flag that defaults to false.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

public interface IProxyBuilder
{
    public string GetProxy(IDictionary<ProxyType, Proxy> proxies, bool jvm = false);
    public string GetHttpProxy(IDictionary<ProxyType, Proxy> proxies, bool jvm = false);
    public string GetHttpsProxy(IDictionary<ProxyType, Proxy> proxies, bool jvm = false);
}

/*
 * Converts the scan's proxy settings into Ant's environment: an HTTPS entry is preferred over an
 * HTTP one, and the chosen proxy becomes Java https.* system properties in ANT_OPTS. With no proxy
 * the returned dictionary is empty, which the command executor treats as no environment.
 */
using Peldera.SourceResolver.Infrastructure.DependencyFiles.Proxy;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Ivy.Proxy;

using Peldera.SourceResolver.Infrastructure.HttpRequests;

public sealed class IvyProxyBuilder : IIvyProxyBuilder, IProxyBuilder<IDictionary<string, string>>
{
    /// <summary>
    /// Even a proxy taken from the Http entry is written as https.* properties.
    /// </summary>
    private const string ProxyArgsNoAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";
    private const string ProxyArgsAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1} -Dhttps.proxyUser={2} -Dhttps.proxyPassword={3}";
    private const string AntOptsEnvVar = "ANT_OPTS";

    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Proxy> proxies)
    {
        var result = new Dictionary<string, string>();
        var proxyData = GetDefaultProxy(proxies);
        if (proxyData == null)
        {
            return result;
        }

        var proxyArgs = BuildProxyArgs(proxyData);
        if (string.IsNullOrEmpty(proxyArgs))
        {
            return result;
        }

        result[AntOptsEnvVar] = proxyArgs;
        return result;
    }

    private Proxy? GetDefaultProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies)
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

    private string BuildProxyArgs(Proxy proxyData)
    {
        // Credentials are added only when both user and password are non-empty; for example, host
        // "proxy" and port 8080 without a password give "-Dhttps.proxyHost=proxy
        // -Dhttps.proxyPort=8080".
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyArgsNoAuth, proxyData.Host, proxyData.Port);
        }

        return string.Format(ProxyArgsAuth, proxyData.Host, proxyData.Port, proxyData.User, proxyData.Password);
    }
}

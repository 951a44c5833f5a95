/*
 * Turns a scan's proxy settings into JVM system-property arguments for sbt, as one space-separated
 * string. A manifest-scan proxy takes precedence over the default one. Credentials are added only
 * when both user and password are present. Without a matching proxy the result is empty.
 */
namespace Peldera.SourceResolver.Sbt.Proxy;

using Infrastructure.HttpRequests;
using PackageManagersDomain.Services;

public sealed class SbtProxyBuilder : ISbtProxyBuilder
{
    private const string ProxyArgsNoAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1}";
    private const string ProxyArgsAuth = "-Dhttps.proxyHost={0} -Dhttps.proxyPort={1} -Dhttps.proxyUser={2} -Dhttps.proxyPassword={3}";

    public string GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
    {
        var defaultProxy = GetDefaultProxy(proxies);
        if (defaultProxy is null)
        {
            return string.Empty;
        }

        var proxyArgs = BuildProxyArgs(defaultProxy);
        return !string.IsNullOrEmpty(proxyArgs) ? proxyArgs : string.Empty;
    }

    private Infrastructure.HttpRequests.Proxy? GetDefaultProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        if (scanArgumentsProxies.ContainsKey(ProxyType.ManifestScan))
        {
            return scanArgumentsProxies[ProxyType.ManifestScan];
        }

        // Falls back to the default proxy; null when neither key exists, which GetProxy turns into
        // an empty string.
        return scanArgumentsProxies.ContainsKey(ProxyType.Default) ? scanArgumentsProxies[ProxyType.Default] : null;
    }
    
    private string BuildProxyArgs(Infrastructure.HttpRequests.Proxy proxyData)
    {
        // A user without a password, or a password without a user, yields the unauthenticated
        // form.
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyArgsNoAuth, proxyData.Host, proxyData.Port);
        }
        
        return string.Format(ProxyArgsAuth, proxyData.Host, proxyData.Port, proxyData.User, proxyData.Password);
    }
}

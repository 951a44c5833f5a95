/*
 * Builds a pair of proxy URL strings, one for HTTP and one for HTTPS, from a map of proxy settings
 * keyed by type. GetProxy passes each entry to BuildProxyUrl, which picks a URL form with or
 * without credentials.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Npm.Proxy;

public sealed class NpmProxyBuilder : INpmProxyBuilder
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";
    
    public (string HttpProxy, string HttpsProxy) GetProxy(IDictionary<ProxyType, Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        // A type with no entry stays an empty string, and ProxyType values other than Http and
        // Https are skipped.
        var httpProxy = "";
        var httpsProxy = "";
        foreach (var (proxyType, proxyData) in scanArgumentsProxies)
        {
            var url = BuildProxyUrl(proxyData);
            switch (proxyType)
            {
                case ProxyType.Http:
                    httpProxy = url;
                    break;
                case ProxyType.Https:
                    httpsProxy = url;
                    break;
            }
        }

        return (httpProxy, httpsProxy);
    }

    private string BuildProxyUrl(Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }
        else
        {
            // Escaping keeps reserved characters in credentials from breaking the URL, so a
            // password "p@ss" becomes "p%40ss".
            return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
        }
    }
}

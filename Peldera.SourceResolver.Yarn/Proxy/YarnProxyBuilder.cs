/*
 * Turns proxy settings keyed by proxy type into a pair of HTTP and HTTPS proxy URLs, adding
 * credentials only when both user and password are set.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Proxy;

public sealed class YarnProxyBuilder : IYarnProxyBuilder
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public (string httpProxy, string httpsProxy) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        // Either URL stays empty when no entry of that type exists, and types other than Http and
        // Https are skipped.
        var httpProxy = string.Empty;
        var httpsProxy = string.Empty;
        foreach (var (proxyType, proxyData) in scanArgumentsProxies)
        {
            var proxyUrl = BuildProxyUrl(proxyData);
            switch (proxyType)
            {
                case ProxyType.Http:
                    httpProxy = proxyUrl;
                    break;
                case ProxyType.Https:
                    httpsProxy = proxyUrl;
                    break;
            }
        }
        return (httpProxy, httpsProxy);
    }
    
    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        // If either the user or the password is missing, both are dropped. Otherwise both are
        // percent-escaped so that "@" or ":" can't break the URL, so "a@b" becomes "a%40b".
        return string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password)
            ? string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port)
            : string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

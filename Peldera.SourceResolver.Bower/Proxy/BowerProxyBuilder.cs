using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Bower.Proxy;

public sealed class BowerProxyBuilder : IBowerProxyBuilder, IProxyBuilder<(string HttpProxy, string HttpsProxy)>
{
    private const string ProxyNoAuth = "http://{0}:{1}/";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}/";

    /// <summary>
    /// Only Http and Https entries are used and other proxy types are ignored. A type with no entry
    /// yields an empty string, which callers treat as no proxy.
    /// </summary>
    public (string HttpProxy, string HttpsProxy) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        string httpProxy = string.Empty, httpsProxy = string.Empty;
        foreach (var (type, proxyData) in scanArgumentsProxies)
        {
            var proxyUrl = BuildProxyUrl(proxyData);
            switch (type)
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

    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData) =>
        string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password) 
            ? string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port) 
            : string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
}

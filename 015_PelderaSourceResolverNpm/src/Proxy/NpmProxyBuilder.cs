/*
 * Builds the http and https proxy URL pair from configured proxies. Each entry becomes a URL
 * through BuildProxyUrl and fills the slot matching its type; other types are skipped, and a type
 * with no entry leaves an empty string.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Npm.Proxy;

public sealed class NpmProxyBuilder : INpmProxyBuilder, IProxyBuilder<(string, string)>
{
    /// <summary>
    /// Both templates use the http scheme, also for the Https slot.
    /// </summary>
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public (string http, string https) GetProxy(
        IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        string http = string.Empty;
        string https = string.Empty;

        foreach ((ProxyType proxyType, Infrastructure.HttpRequests.Proxy proxyData) in scanArgumentsProxies)
        {
            string url = BuildProxyUrl(proxyData);

            switch (proxyType)
            {
                case ProxyType.Http:
                    http = url;

                    break;

                case ProxyType.Https:
                    https = url;

                    break;
            }
        }

        return (http, https);
    }

    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }

        // Escaping stops @ or : in credentials from breaking the URL.
        return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

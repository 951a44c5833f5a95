/*
 * Builds proxy URLs for the strict and non-strict proxy types from host, port and optional
 * credentials. A type missing from the input gives an empty string, and other proxy types are
 * ignored.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Proxy;

public sealed class YarnProxyBuilder : IYarnProxyBuilder, IProxyBuilder<(string Strict, string NonStrict)>
{
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public (string Strict, string NonStrict) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        string strictProxy = string.Empty;
        string nonStrictProxy = string.Empty;

        foreach (var (proxyType, proxyData) in scanArgumentsProxies)
        {
            string proxyUrl = BuildProxyUrl(proxyData);
            switch (proxyType)
            {
                case ProxyType.Strict:
                    strictProxy = proxyUrl;
                    break;
                case ProxyType.NonStrict:
                    nonStrictProxy = proxyUrl;
                    break;
            }
        }

        return (strictProxy, nonStrictProxy);
    }

    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        // Credentials are included only when both user and password are non-empty; otherwise the
        // URL holds host and port alone.
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
        {
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
        }

        // Escaping keeps reserved characters from breaking the URL, so a password "p@ss" becomes
        // "p%40ss".
        return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

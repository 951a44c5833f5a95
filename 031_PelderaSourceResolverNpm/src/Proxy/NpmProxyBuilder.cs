/*
 * Turns the scan's proxy settings into the HTTP and HTTPS proxy URLs for npm, giving an empty
 * string for any type that is not configured and ignoring other proxy types.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Npm.Proxy;

public sealed class NpmProxyBuilder : INpmProxyBuilder
{
    /// <summary>
    /// Both the HTTP and the HTTPS proxy URL are built with the http scheme.
    /// </summary>
    private const string ProxyNoAuth = "http://{0}:{1}";
    private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

    public (string http, string https) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        var httpUrl = string.Empty;
        var httpsUrl = string.Empty;
        foreach (var (proxyType, proxyData) in scanArgumentsProxies)
        {
            var proxyUrl = BuildProxyUrl(proxyData);
            switch (proxyType)
            {
                case ProxyType.Http:
                    httpUrl = proxyUrl;
                    break;
                case ProxyType.Https:
                    httpsUrl = proxyUrl;
                    break;
            }
        }

        return (httpUrl, httpsUrl);
    }

    private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
    {
        if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);

        return string.Format(ProxyWithAuth, Uri.EscapeDataString(proxyData.User), Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
    }
}

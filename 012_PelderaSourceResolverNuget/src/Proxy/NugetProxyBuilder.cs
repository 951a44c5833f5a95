/*
 * Turns the scan's proxy settings into proxy environment variables, one entry per proxy type,
 * merged into a single dictionary.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget.Proxy;

public sealed class NugetProxyBuilder : INugetProxyBuilder, IProxyBuilder<IDictionary<string, string>>
{
    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        var nugetProxy = new Dictionary<string, string>();

        foreach (var (proxyType, value) in scanArgumentsProxies)
        {
            var result = BuildProxy(proxyType, value);
            nugetProxy.AddRange(result);
        }

        return nugetProxy;
    }

    private static IDictionary<string, string> BuildProxy(ProxyType proxyType, Infrastructure.HttpRequests.Proxy value)
    {
        var nugetProxy = new Dictionary<string, string>();
        // Types other than Http and Https give an empty prefix, so the key becomes just "_proxy".
        var proxyUri = proxyType switch
        {
            ProxyType.Http => "http",
            ProxyType.Https => "https",
            _ => string.Empty
        };

        if (value.User.IsNullOrEmpty() || value.Password.IsNullOrEmpty())
        {
            nugetProxy.Add($"{proxyUri}_proxy", $"http://{value.Host}:{value.Port}");
            return nugetProxy;
        }

        // Escaping keeps a ':' or '@' in the credentials from breaking the URL; the scheme is http
        // for both keys.
        nugetProxy.Add($"{proxyUri}_proxy", $"http://{System.Uri.EscapeDataString(value.User)}:{System.Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}");

        return nugetProxy;
    }
}

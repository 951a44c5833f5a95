using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Proxy;

public sealed class ComposerProxyBuilder : IComposerProxyBuilder
{
    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        var proxy = new Dictionary<string, string>();
        foreach (var (proxyType, value) in scanArgumentsProxies)
        {
            var (env, url) = BuildProxy(proxyType, value);
            proxy.Add(env, url);
        }

        return proxy;
    }

    private (string, string) BuildProxy(ProxyType proxyType, Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy value)
    {
        // Any proxy type other than HTTP or HTTPS gets an empty prefix, which yields the key
        // "_proxy".
        var proxy = proxyType switch
        {
            ProxyType.HTTP => "http",
            ProxyType.HTTPS => "https",
            _ => string.Empty,
        };

        var url = value.User != null && value.Password != null
            ? $"http://{Uri.EscapeDataString(value.User)}:{Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}"
            : $"http://" + value.Host + ":" + value.Port;

        return ($"{proxy}_proxy", url.Trim());
    }
}

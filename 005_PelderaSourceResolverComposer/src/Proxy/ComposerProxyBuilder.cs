/*
 * Turns the scan's proxy settings into environment variable pairs for Composer, one pair per proxy
 * type, named such as http_proxy or https_proxy.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Proxy;

public sealed class ComposerProxyBuilder: IComposerProxyBuilder
{
    public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        var values = new Dictionary<string, string>();
        foreach (var (proxyType , value) in scanArgumentsProxies)
        {
            var (composerProxyType, composerProxyValue) = BuildProxy(proxyType, value);
            // Dictionary.Add throws on a repeated name; for example, two proxy types other than
            // Http and Https would both map to _proxy.
            values.Add(composerProxyType, composerProxyValue);
        }

        return values;
    }
    private (string, string) BuildProxy(ProxyType proxyType, Infrastructure.HttpRequests.Proxy value)
    {
        var proxySufix = proxyType switch
        {
            ProxyType.Http => "http",
            ProxyType.Https => "https",
            _ => string.Empty,
        };

        var environmentArgument = $"{proxySufix}_proxy";

        // Credentials are included only when both user and password are set, and they are escaped
        // so characters like @ or : stay inside the user info. The scheme is http for every
        // variable.
        var environmentValue = value.User != null && value.Password != null
            ? $"http://{Uri.EscapeDataString(value.User)}:{Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}"
            : $"http://{value.Host}:{value.Port}";
        
        return (environmentArgument, environmentValue.Trim());
    }
}

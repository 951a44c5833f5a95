/*
 * Flattens a map of proxy settings keyed by proxy type into one dictionary of "<prefix>_proxy"
 * keys mapped to proxy URLs. GetProxy walks the input, has BuildProxy produce a one-entry
 * dictionary for each proxy, and merges each into the result with AddRange.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget.Proxy
{
    public sealed class NugetProxyBuilder : INugetProxyBuilder
    {
        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            Dictionary<string, string> proxies = new Dictionary<string, string>();

            foreach ((ProxyType proxyType, Infrastructure.HttpRequests.Proxy value) in scanArgumentsProxies)
            {
                IDictionary<string, string> dict = BuildProxy(proxyType, value);
                proxies.AddRange(dict);
            }

            return proxies;
        }

        private static IDictionary<string, string> BuildProxy(ProxyType proxyType, Infrastructure.HttpRequests.Proxy value)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Any proxy type other than Http or Https gets an empty prefix, so its key becomes
            // just "_proxy".
            string prefix = proxyType switch
            {
                ProxyType.Http => "http",
                ProxyType.Https => "https",
                _ => string.Empty
            };

            if (value.User.IsNullOrEmpty() || value.Password.IsNullOrEmpty())
            {
                // The URL scheme is always http; the proxy type only changes the key.
                dict.Add($"{prefix}_proxy", $"http://{value.Host}:{value.Port}");
            }
            else
            {
                // EscapeDataString percent-encodes the user and password, so a ':' or '@' in them
                // cannot be misread as a URL delimiter.
                dict.Add($"{prefix}_proxy", $"http://{System.Uri.EscapeDataString(value.User)}:{System.Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}");
            }

            return dict;
        }
    }
}

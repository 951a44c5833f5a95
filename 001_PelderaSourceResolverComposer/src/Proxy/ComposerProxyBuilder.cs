using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Proxy
{
    public sealed class ComposerProxyBuilder : IComposerProxyBuilder
    {
        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            var result = new Dictionary<string, string>();

            foreach (var (proxyType, value) in scanArgumentsProxies)
            {
                var (schema, proxy) = BuildProxy(proxyType, value);

                // Add throws if two types produce the same key. For example, two types other than
                // Http and Https both become "_proxy".
                result.Add(schema, proxy);
            }

            return result;
        }

        private (string Schema, string Proxy) BuildProxy(ProxyType proxyType, Infrastructure.HttpRequests.Proxy value)
        {
            var schema = proxyType switch
            {
                ProxyType.Http => "http",
                ProxyType.Https => "https",
                _ => string.Empty,
            };

            // Credentials are included only when both user and password are set. They are escaped
            // so characters like @ or : can't break the URL.
            var proxy = value.User != null && value.Password != null
                ? $"http://{System.Uri.EscapeDataString(value.User)}:{System.Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}"
                : $"http://{value.Host}:{value.Port}";

            return (schema + "_proxy", proxy.Trim());
        }
    }
}

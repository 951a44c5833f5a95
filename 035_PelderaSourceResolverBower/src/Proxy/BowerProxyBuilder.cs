/*
 * Converts the scan arguments' proxy settings into URL strings for the proxy and https-proxy keys
 * of .bowerrc.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Bower.Proxy
{
    public sealed class BowerProxyBuilder : IBowerProxyBuilder, IProxyBuilder<(string Http, string Https)>
    {
        private const string ProxyNoAuth = "http://{0}:{1}/";
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}/";

        /// <summary>
        /// Entries of any other ProxyType are ignored. A missing type stays as the empty string,
        /// which BowerService treats as no proxy. Both URLs use the http scheme, even the one built
        /// for Https.
        /// </summary>
        public (string Http, string Https) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            var httpProxy = string.Empty;
            var httpsProxy = string.Empty;
            foreach (var (key, value) in scanArgumentsProxies)
            {
                var tempProxy = BuildProxyUrl(value);
                switch (key)
                {
                    case ProxyType.Http:
                        httpProxy = tempProxy;
                        break;
                    case ProxyType.Https:
                        httpsProxy = tempProxy;
                        break;
                }
            }

            return (httpProxy, httpsProxy);
        }

        private string BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
        {
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
            }
            return string.Format(ProxyWithAuth, System.Uri.EscapeDataString(proxyData.User), System.Uri.EscapeDataString(proxyData.Password), proxyData.Host, proxyData.Port);
        }
    }
}

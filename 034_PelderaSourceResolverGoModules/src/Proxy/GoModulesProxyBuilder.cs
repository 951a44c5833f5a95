/*
 * Turns configured scan proxies into environment variables for Go tooling. It picks the HTTPS
 * proxy, or else the HTTP one, formats it as an http URL with optional credentials, and returns it
 * under "https_proxy". It returns an empty dictionary when no proxy is configured.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.GoModules.Proxy
{
    public sealed class 
        GoModulesProxyBuilder : IGoModulesProxyBuilder, IProxyBuilder<IDictionary<string, string>>
    {
        private const string ProxyNoAuth = "http://{0}:{1}";
        private const string ProxyWithAuth = "http://{0}:{1}@{2}:{3}";

        public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            var envVars = new Dictionary<string, string>();

            var defaultProxyData = GetDefaultProxy(scanArgumentsProxies);

            if (defaultProxyData == null)
            {
                return envVars;
            }
           
            var proxyUrl = BuildProxyUrl(defaultProxyData);

            if (string.IsNullOrEmpty(proxyUrl))
            {
                return envVars;
            }

            // Only https_proxy is set, even when the chosen proxy came from the Http entry.
            envVars["https_proxy"] = proxyUrl;
            
            return envVars;
        }

        private Infrastructure.HttpRequests.Proxy? GetDefaultProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> proxies)
        {
            // The Https entry wins when both kinds are present. A dictionary with neither yields
            // null.
            if (proxies.ContainsKey(ProxyType.Https))
            {
                return proxies[ProxyType.Https];
            }

            if (proxies.ContainsKey(ProxyType.Http))
            {
                return proxies[ProxyType.Http];
            }

            return null;
        }
            
        private string? BuildProxyUrl(Infrastructure.HttpRequests.Proxy proxyData)
        {
            if (string.IsNullOrEmpty(proxyData.User) || string.IsNullOrEmpty(proxyData.Password))
            {
                return string.Format(ProxyNoAuth, proxyData.Host, proxyData.Port);
            }

            return string.Format(ProxyWithAuth, proxyData.User, proxyData.Password, proxyData.Host, proxyData.Port);
        }
    }
}

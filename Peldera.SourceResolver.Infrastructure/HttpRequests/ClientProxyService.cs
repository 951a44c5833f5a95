/*
 * Builds a WebProxy from the scan arguments, which are read once at construction. The HTTPS entry
 * takes priority over the HTTP one. A missing proxies map, or one with neither key, means no proxy
 * and returns null. Credentials are attached only when both user and password are non-empty.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using System.Net;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public sealed class ClientProxyService : IClientProxyService
    {
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;

        public ClientProxyService(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _logger = logger;
        }

        public WebProxy? GetClientProxy()
        {
            if (_scanArguments?.Proxies == null || (!_scanArguments.Proxies.ContainsKey(ProxyType.HTTP) && !_scanArguments.Proxies.ContainsKey(ProxyType.HTTPS)))
            {
                return null;
            }

            try
            {
                var proxy = GetProxyVariables();
                var webProxy = new WebProxy(new Uri($"{(proxy.Host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || proxy.Host.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? proxy.Host : $"http://{proxy.Host}")}:{proxy.Port}"));

                if (!string.IsNullOrEmpty(proxy.User) && !string.IsNullOrEmpty(proxy.Password))
                {
                    webProxy.Credentials = new NetworkCredential(proxy.User, proxy.Password);
                }

                return webProxy;
            }
            catch (Exception e)
            {
                _logger.Warning("An error occurred while configuring the proxy!", e);
                throw;
            }
        }

        public Proxy GetProxyVariables()
        {
            // Unlike GetClientProxy, this assumes Proxies is non-null and holds at least one of
            // the two keys; otherwise the indexer throws.
            if (!_scanArguments.Proxies.ContainsKey(ProxyType.HTTPS))
            {
                return _scanArguments.Proxies[ProxyType.HTTP];
            }
            
            return _scanArguments.Proxies[ProxyType.HTTPS];
        }
    }
}

/*
 * Builds a WebProxy for outgoing HTTP calls from the proxy entries in the scan arguments, which
 * are read once at construction. GetClientProxy picks an entry through GetProxyVariables, turns
 * its host and port into a URI, and attaches credentials when both a user and a password are
 * given.
 */
using System;
using System.Net;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    [PublicAPI]
    public sealed class ClientProxyService : IClientProxyService
    {
        private readonly IExtendedLogger _logger;

        private readonly IScanArguments _scanArguments;

        public ClientProxyService(
            IScanArgumentsProvider scanArgumentsProvider,
            IExtendedLogger logger)
        {
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _logger = logger;
        }

        public WebProxy GetClientProxy()
        {
            // A missing proxy map, or one with neither key, yields null and skips all proxy setup.
            if (_scanArguments?.Proxies is null || (!_scanArguments.Proxies.ContainsKey(ProxyType.HTTP) &&
                                                    !_scanArguments.Proxies.ContainsKey(ProxyType.HTTPS)))
            {
                return null;
            }

            try
            {
                var proxy = GetProxyVariables();
                var proxyUriString = $"{(proxy.Host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || proxy.Host.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? proxy.Host : $"http://{proxy.Host}")}:{proxy.Port}";
                var clientProxy = new WebProxy(new Uri(proxyUriString));

                if (!string.IsNullOrEmpty(proxy.User) && !string.IsNullOrEmpty(proxy.Password))
                {
                    clientProxy.Credentials = new NetworkCredential(proxy.User, proxy.Password);
                }

                return clientProxy;
            }
            catch (Exception ex)
            {
                // Failures such as a null host or a malformed URI are logged as a warning and then
                // rethrown.
                _logger.Warning("An error occurred while configuring the proxy!", ex);
                throw;
            }
        }

        public Proxy GetProxyVariables()
        {
            // HTTPS wins when both keys exist. With neither key the indexer throws, so callers
            // must check first, as GetClientProxy does.
            return _scanArguments.Proxies.ContainsKey(ProxyType.HTTPS)
                ? _scanArguments.Proxies[ProxyType.HTTPS]
                : _scanArguments.Proxies[ProxyType.HTTP];
        }
    }

    public sealed class Proxy
    {
        public string Host { get; set; }

        public string Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }
    }
}

/*
 * Builds the optional outgoing proxy that the REST clients attach to their requests, from the
 * configured proxy map. A platform-specific entry takes precedence over the central one. When
 * neither entry exists the method returns null, so clients connect directly. Any failure while
 * building the proxy is logged and rethrown to the caller.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.Logging.Abstractions.Interfaces;
using System;
using System.Net;

namespace ScaAppClient
{
    public class ClientProxyService : IClientProxyService
    {
        private readonly IExtendedLogger _logger;
        private readonly IScaAppClientConfiguration _clientConfiguration;

        public ClientProxyService(IScaAppClientConfiguration clientConfiguration, IExtendedLogger logger)
        {
            _clientConfiguration = clientConfiguration;
            _logger = logger;
        }

        public WebProxy GetClientProxy()
        {
            // A null map, or a map holding neither proxy key, means no proxy; callers assign this
            // null straight to RestClient.Proxy.
            if (_clientConfiguration.Proxies == null || (!_clientConfiguration.Proxies.ContainsKey(ProxyType.CentralProxy) && !_clientConfiguration.Proxies.ContainsKey(ProxyType.PlatformSpecificProxy)))
            {
                return null;
            }

            try
            {
                Proxy proxy = GetProxyVariables();

                WebProxy webProxy = new WebProxy(new Uri(((proxy.Host.StartsWith("http")) ? proxy.Host : $"http://{proxy.Host}") + $":{proxy.Port}"));

                // Credentials are attached only when both the user and the password are non-empty;
                // otherwise the proxy is used anonymously.
                if (!string.IsNullOrEmpty(proxy.User) && !string.IsNullOrEmpty(proxy.Password))
                {
                    webProxy.Credentials = new NetworkCredential(proxy.User, proxy.Password);
                }
                return webProxy;
            }
            catch (Exception ex)
            {
                _logger.Error($"An error occurred while configuring the proxy!", ex);
                throw;
            }
        }

        private Proxy GetProxyVariables()
        {
            // The platform-specific proxy wins when present. The central entry is indexed only
            // when the platform-specific one is absent, and GetClientProxy has already checked
            // that one of the two exists.
            return _clientConfiguration.Proxies.ContainsKey(ProxyType.PlatformSpecificProxy) ? _clientConfiguration.Proxies[ProxyType.PlatformSpecificProxy] : _clientConfiguration.Proxies[ProxyType.CentralProxy];
        }
    }
}

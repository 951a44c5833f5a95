/*
 * Builds the outbound web proxy from the configured proxy entries. The Https entry is preferred
 * over the Http one, and the method returns null when neither entry exists, so callers can leave
 * the proxy unset.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using ScaAppClient.Infrastructure.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace ScaAppClient;

public class ClientProxyService : IClientProxyService
{
	private readonly IExtendedLogger _logger;
	private readonly IScaAppClientConfiguration _clientConfiguration;

	public ClientProxyService(IScaAppClientConfiguration clientConfiguration, IExtendedLogger logger)
	{
		this._clientConfiguration = clientConfiguration;
		this._logger = logger;
	}

	[SuppressMessage("Globalization", "CA1308:Normalize strings to uppercase", Justification = "Not applicable here")]
	public WebProxy GetClientProxy()
	{
		if (_clientConfiguration.Proxies == null || (!_clientConfiguration.Proxies.ContainsKey(ProxyType.Https) && !_clientConfiguration.Proxies.ContainsKey(ProxyType.Http)))
		{
			return null;
		}

		try
		{
			Proxy proxyVars = GetProxyVariables();
			var webProxy = new WebProxy(new Uri($"{(proxyVars.Host.StartsWith("http") ? proxyVars.Host : $"http://{proxyVars.Host}")}:{proxyVars.Port}"));
			// Credentials are attached only when both user and password are non-empty; otherwise
			// the proxy is used without credentials.
			if (!string.IsNullOrEmpty(proxyVars.User) && !string.IsNullOrEmpty(proxyVars.Password))
			{
				webProxy.Credentials = new NetworkCredential(proxyVars.User, proxyVars.Password);
			}

			return webProxy;
		}
		catch (Exception ex)
		{
			// Failures are logged and rethrown unchanged, so callers still receive the original
			// exception.
			_logger.Error("An error occurred while configuring the proxy!", ex);
			throw;
		}
	}

	private Proxy GetProxyVariables()
	{
		if (!_clientConfiguration.Proxies.TryGetValue(ProxyType.Https, out Proxy proxy))
		{
			// This indexer finds a value only because GetClientProxy returns early unless one of
			// the two keys exists; any new caller needs the same check.
			proxy = _clientConfiguration.Proxies[ProxyType.Http];
		}

		return proxy;
	}
}

/*
 * Turns the scan's proxy settings into environment variables named http_proxy and https_proxy, one
 * entry per configured proxy type, for restore commands to use.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget.Proxy
{
	public sealed class NugetProxyBuilder : INugetProxyBuilder, IProxyBuilder<IDictionary<string, string>>
	{
		public IDictionary<string, string> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
		{
			var result = new Dictionary<string, string>();

			foreach (var (proxyType, value) in scanArgumentsProxies)
			{
				var newValues = BuildProxy(proxyType, value);
				result.AddRange(newValues);
			}
			return result;
		}

		private static IDictionary<string, string> BuildProxy(ProxyType proxyType, Infrastructure.HttpRequests.Proxy value)
		{
			var result = new Dictionary<string, string>();
			var proxyName = proxyType switch
			{
				ProxyType.Http => "http",
				ProxyType.Https => "https",
				_ => string.Empty
			};

			if (value.User.IsNullOrEmpty() || value.Password.IsNullOrEmpty())
			{
				result.Add($"{proxyName}_proxy", "http://" + value.Host + ":" + value.Port);
			}
			else
			{
				result.Add($"{proxyName}_proxy", $"http://{System.Uri.EscapeDataString(value.User)}:{System.Uri.EscapeDataString(value.Password)}@{value.Host}:{value.Port}");
			}
			return result;
		}
	}
}

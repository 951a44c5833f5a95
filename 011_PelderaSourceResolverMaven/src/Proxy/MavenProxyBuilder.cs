/*
 * Maps each configured proxy to a Maven settings proxy entry with a fresh GUID id, Active set to
 * "true", the protocol from the proxy type name in lower case, and host, port and credentials
 * copied across. The sequence is produced lazily with yield, so each enumeration creates new ids.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Maven.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven.Proxy;

public sealed class MavenProxyBuilder : IMavenProxyBuilder
{
    public IEnumerable<Models.Proxy> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
    {
        foreach ((ProxyType proxyType, Infrastructure.HttpRequests.Proxy proxy) in scanArgumentsProxies)
        {
            var port = proxy.Port;
            ProxyType type = proxyType;

            yield return new Models.Proxy
            {
                Id = Guid.NewGuid().ToString(),
                Active = "true",
                Protocol = type.ToString().ToLowerInvariant(),
                Host = proxy.Host,
                Port = port,
                Username = proxy.User,
                Password = proxy.Password
            };
        }
    }
}

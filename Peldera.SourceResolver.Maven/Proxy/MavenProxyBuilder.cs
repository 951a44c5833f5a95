/*
 * Converts the scan's proxy map into Maven settings proxy entries, one per dictionary entry, each
 * marked active, given a fresh GUID id and using the proxy type's enum name in lower case as
 * protocol. The iterator is lazy, so every enumeration builds new objects with new ids.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Maven.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven.Proxy
{
    public sealed class MavenProxyBuilder : IMavenProxyBuilder, IProxyBuilder<IEnumerable<Models.Proxy>>
    {
        public IEnumerable<Models.Proxy> GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies)
        {
            foreach (var (proxyType, proxy) in scanArgumentsProxies)
            {
                yield return new Models.Proxy
                {
                    Id = Guid.NewGuid().ToString(),
                    Active = "true",
                    Protocol = proxyType.ToString().ToLowerInvariant(),
                    Host = proxy.Host,
                    Port = proxy.Port,
                    Username = proxy.User,
                    Password = proxy.Password
                };
            }
        }
    }
}

/*
 * Defines how a T is produced from the proxies a scan supplies, keyed by ProxyType.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.PackageManagersDomain.Services
{
    public interface IProxyBuilder<T>
    {
        T GetProxy(IDictionary<ProxyType, Proxy> scanArgumentsProxies);
    }
}

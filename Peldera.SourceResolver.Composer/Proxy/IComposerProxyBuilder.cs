/*
 * Declares one Composer operation that turns the scan's proxies, keyed by ProxyType, into a flat
 * string-to-string dictionary.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Composer.Proxy;

public interface IComposerProxyBuilder
{
    IDictionary<string, string> GetProxy(IDictionary<ProxyType, Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy> scanArgumentsProxies);
}

/*
 * Contract for turning the scan's proxy settings into an HTTP and HTTPS proxy URL pair.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Bower.Proxy;

public interface IBowerProxyBuilder
{
    public (string HttpProxy, string HttpsProxy) GetProxy(IDictionary<ProxyType, Infrastructure.HttpRequests.Proxy> scanArgumentsProxies);
}

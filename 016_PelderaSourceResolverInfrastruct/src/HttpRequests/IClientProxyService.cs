/*
 * Supplies an optional web proxy for outgoing HTTP clients; may return null.
 */
using System.Net;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

public interface IClientProxyService
{
    WebProxy? GetClientProxy();
}

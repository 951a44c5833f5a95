/*
 * Supplies outbound proxy settings as a WebProxy or as Proxy variables.
 */
using System.Net;
 
namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

public interface IClientProxyService
{
    WebProxy GetClientProxy();
    Proxy GetProxyVariables();
}

/*
 * Exposes a nullable WebProxy, so callers must handle the case where no proxy is returned.
 */
using System.Net;

namespace ScaAppClient
{
    public interface IClientProxyService
    {
        public WebProxy? GetClientProxy();
    }
}

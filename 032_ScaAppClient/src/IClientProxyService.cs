using System.Net;

namespace ScaAppClient
{
    /// <summary>
    /// Gets Sca Client Proxy information
    /// </summary>
    public interface IClientProxyService
    {
        /// <summary>
        /// Gets proxies
        /// </summary>
        public WebProxy GetClientProxy();
    }
}

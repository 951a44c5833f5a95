/*
 * Proxy settings as plain strings; the port stays text and is spliced into the proxy URL as it is.
 */
namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public sealed class Proxy
    {
        public string? Host { get; set; }
        public string? Port { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }

        public Proxy()
        {
        }
    }
}

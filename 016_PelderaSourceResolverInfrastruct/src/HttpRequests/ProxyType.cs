/*
 * Lists the two proxy schemes a proxy setting can use: HTTP and HTTPS.
 */
namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

public enum ProxyType { HTTP, HTTPS }

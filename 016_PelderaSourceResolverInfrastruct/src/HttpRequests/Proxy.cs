/*
 * Plain holder for one proxy entry; Port is text and goes into the proxy URI as written.
 */
using JetBrains.Annotations;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public sealed class Proxy
{
    public string Host { set; get; } = null!;
    public string Port { set; get; } = null!;
    public string User { set; get; } = null!;
    public string Password { set; get; } = null!;
}

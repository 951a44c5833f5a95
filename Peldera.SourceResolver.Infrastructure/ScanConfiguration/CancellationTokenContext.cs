/*
 * Pairs a timeout token with an external token and exposes one token that cancels when either of
 * them does.
 */
using System.Runtime.CompilerServices;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public sealed record CancellationTokenContext(CancellationToken TimeoutCancellationToken,
    CancellationToken ExternalCancellationToken)
{
    /// <summary>
    /// Keys each context instance to its linked source without keeping the context alive, so the
    /// source is created once per instance on first access and can be collected with it.
    /// </summary>
    private static readonly ConditionalWeakTable<CancellationTokenContext, CancellationTokenSource> LinkedSources = new();

    public CancellationToken ScanCombinedCancellationToken =>
        LinkedSources.GetValue(this, context => CancellationTokenSource.CreateLinkedTokenSource(
            context.TimeoutCancellationToken, context.ExternalCancellationToken)).Token;

    public CancellationToken CombinedCancellationToken => ScanCombinedCancellationToken;

    public static CancellationTokenContext Empty()
    {
        return new CancellationTokenContext(CancellationToken.None, CancellationToken.None);
    }

    public static CancellationTokenContext Create(CancellationToken timeoutCancellationToken,
        CancellationToken externalCancellationToken)
    {
        return new CancellationTokenContext(timeoutCancellationToken, externalCancellationToken);
    }
}

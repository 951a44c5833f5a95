namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public sealed record CancellationTokenContext(CancellationToken TimeoutCancellationToken,
    CancellationToken ExternalCancellationToken)
{
    public CancellationToken ScanCombinedCancellationToken =>
        CancellationTokenSource.CreateLinkedTokenSource(TimeoutCancellationToken, ExternalCancellationToken).Token;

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

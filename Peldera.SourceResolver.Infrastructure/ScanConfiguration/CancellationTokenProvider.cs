/*
 * Builds and stores a scan's cancellation context in an AsyncLocal, so reads see the context set
 * earlier in the same async flow.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public sealed class CancellationTokenProvider : ICancellationTokenProvider
{
    private readonly AsyncLocal<CancellationTokenContext> _cancellationToken;

    public CancellationTokenProvider()
    {
        _cancellationToken = new AsyncLocal<CancellationTokenContext>();
    }

    public CancellationTokenContext SetScanCancellationToken(int scanTimeoutInSeconds,
        CancellationToken externalCancellationToken = default)
    {
        // Zero seconds with an external token that cannot cancel gives the empty context;
        // otherwise a timeout of 30 becomes a source that cancels after 30000 ms, and zero keeps
        // the timeout side at None.
        var cancellationTokenContext = scanTimeoutInSeconds == 0 && !externalCancellationToken.CanBeCanceled
            ? CancellationTokenContext.Empty()
            : CancellationTokenContext.Create(
                scanTimeoutInSeconds == 0
                    ? CancellationToken.None
                    : new CancellationTokenSource(scanTimeoutInSeconds * 1000).Token,
                externalCancellationToken);

        _cancellationToken.Value = cancellationTokenContext;
        return cancellationTokenContext;
    }

    public CancellationTokenContext GetScanCancellationToken()
    {
        return _cancellationToken.Value ?? CancellationTokenContext.Empty();
    }
}

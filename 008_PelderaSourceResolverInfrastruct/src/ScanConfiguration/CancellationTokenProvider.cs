/*
 * Keeps one scan cancellation token per async flow. SetScanCancellationToken must run before the
 * scan's async work starts, because AsyncLocal values flow only to calls begun afterwards.
 */
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public sealed class CancellationTokenProvider : ICancellationTokenProvider
    {
        private readonly AsyncLocal<CancellationToken> _scanCancellationToken;

        public CancellationTokenProvider() { _scanCancellationToken = new AsyncLocal<CancellationToken>(); }

        public void SetScanCancellationToken(int scanTimeoutInSeconds)
        {
            // Zero means no timeout. A value of 30 gives a token that is cancelled after 30000 ms.
            _scanCancellationToken!.Value = scanTimeoutInSeconds == 0
                ? CancellationToken.None
                : new CancellationTokenSource(scanTimeoutInSeconds * 1000).Token;
        }

        public CancellationToken GetScanCancellationToken() { return _scanCancellationToken!.Value; }
    }
}

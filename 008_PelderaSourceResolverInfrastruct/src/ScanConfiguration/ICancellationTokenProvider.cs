/*
 * Contract for setting a scan timeout in seconds and reading the token that results from it.
 */
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    public interface ICancellationTokenProvider
    {
        void SetScanCancellationToken(int scanTimeoutInSeconds);

        CancellationToken GetScanCancellationToken();
    }
}

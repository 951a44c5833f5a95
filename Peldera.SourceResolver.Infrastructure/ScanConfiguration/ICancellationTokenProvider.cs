/*
 * Builds a scan cancellation context from a timeout in seconds and an optional outside token; a
 * getter returns one.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public interface ICancellationTokenProvider
{
    CancellationTokenContext SetScanCancellationToken(int scanTimeoutInSeconds, CancellationToken externalCancellationToken = default);
    
    CancellationTokenContext GetScanCancellationToken();
}

/*
 * Stores and returns the scan arguments for the current scan.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public interface IScanArgumentsProvider
{
    void SetScanArguments(IScanArguments scanArguments);

    IScanArguments GetScanArguments();
}

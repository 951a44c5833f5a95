/*
 * Keeps the current scan arguments in an AsyncLocal, so a value set in one async flow is seen by
 * code it awaits but not by concurrent flows; until SetScanArguments runs in that flow,
 * GetScanArguments returns null.
 */
using System.Threading;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public sealed class ScanArgumentsProvider : IScanArgumentsProvider
{
    private readonly AsyncLocal<IScanArguments> _scanArguments;

    public ScanArgumentsProvider()
    {
        _scanArguments = new AsyncLocal<IScanArguments>();
    }

    public void SetScanArguments(IScanArguments scanArguments)
    {
        _scanArguments.Value = scanArguments;
    }

    public IScanArguments GetScanArguments()
    {
        return _scanArguments.Value;
    }
}

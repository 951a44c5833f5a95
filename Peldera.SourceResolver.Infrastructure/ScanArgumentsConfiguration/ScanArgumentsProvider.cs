/*
 * Stores scan arguments in an AsyncLocal for each async flow and sanitizes them on set, so every
 * reader gets the sanitized result.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Utils;


namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

public sealed class ScanArgumentsProvider : IScanArgumentsProvider
{
    private readonly AsyncLocal<IScanArguments> _scanArguments;
    private readonly IExtendedLogger _logger;

    public ScanArgumentsProvider(IExtendedLogger logger)
    {
        _scanArguments = new AsyncLocal<IScanArguments>();
        _logger = logger;
    }

    public void SetScanArguments(IScanArguments scanArguments)
    {

        _scanArguments.Value = scanArguments.SanitizeScanArguments(_logger);
    }

    /// <summary>
    /// Returns null when nothing was set in the current async flow.
    /// </summary>
    public IScanArguments GetScanArguments()
    {
        return _scanArguments.Value!;
    }
}

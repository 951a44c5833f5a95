namespace Peldera.SourceResolver.PredictScanTime;

/// <summary>
/// Taken by the scan executor; nothing in the command-line scan calls it.
/// </summary>
public interface IPredictScanTimeService
{
}

public sealed class PredictScanTimeService : IPredictScanTimeService
{
}

namespace Peldera.SourceResolver.FingerprintsParser;

/// <summary>
/// Taken by the scan executor; nothing in the command-line scan calls it.
/// </summary>
public interface IFingerprintsFileParser
{
}

public sealed class FingerprintsFileParser : IFingerprintsFileParser
{
}

/*
 * Contract for one fingerprint kind: a path filter, plus collection that returns null when no
 * value can be produced.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;

public interface IFingerprintCollector
{
    FingerprintType FingerprintType { get; }

    Task<Fingerprint?> CollectFileFingerprintAsync(string filePath);

    bool ShouldCollectFingerprints(string filePath);
}

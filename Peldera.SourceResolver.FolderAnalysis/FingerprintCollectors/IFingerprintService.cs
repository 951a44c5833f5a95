/*
 * Contract for gathering a file's fingerprints and testing a path against fingerprint patterns.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;

public interface IFingerprintService
{
    Task<IReadOnlyCollection<Fingerprint>> CollectFingerprintsAsync(string fullPath);

    bool IsFingerprint(string fullPath);
}

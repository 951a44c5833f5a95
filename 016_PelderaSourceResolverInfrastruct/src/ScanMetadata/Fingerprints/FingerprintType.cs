/*
 * Lists fingerprint kinds; Sha1 comes first, so it is the enum's default value.
 */
using Peldera.SourceResolver.Infrastructure.ArtifactoryStorage;
using System.Collections.Concurrent;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
namespace Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints
{
    public enum FingerprintType
    {
        Sha1,
        JavascriptSha1
    }
}

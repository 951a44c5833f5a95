/*
 * Names two fingerprint kinds: Sha1 and JavascriptSha1.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

public enum FingerprintType
{
    Sha1,
    JavascriptSha1
}

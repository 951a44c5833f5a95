/*
 * Immutable description of one scanned file, holding its relative path, size, fingerprint
 * collection and a fingerprint flag, built by Newtonsoft.Json through the marked constructor.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public sealed class FileMetadata
{
    [JsonConstructor]
    public FileMetadata(string relativePath, long size, IReadOnlyCollection<Fingerprint> fingerprints,
        bool isFingerprint)
    {
        // The path is the only argument checked; size and the fingerprint collection are stored
        // exactly as given.
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        RelativePath = relativePath;
        Size = size;
        Fingerprints = fingerprints;
        IsFingerprint = isFingerprint;
    }

    public string RelativePath { get; }

    public long Size { get; }

    public IReadOnlyCollection<Fingerprint> Fingerprints { get; }

    /// <summary>
    /// Excluded from serialization, so JSON written from this object never contains the flag.
    /// </summary>
    [JsonIgnore]
    public bool IsFingerprint { get; }
}

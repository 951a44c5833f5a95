/*
 * Describes one scanned file by its relative path, size and fingerprints, as an immutable object
 * that Newtonsoft.Json builds through the marked constructor.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public sealed class FileMetadata
{
    [JsonConstructor]
    public FileMetadata(string relativePath, long size, IReadOnlyCollection<Fingerprint> fingerprints)
    {
        // Only the path is checked; size and fingerprints are stored as given, and fingerprints
        // may be null.
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);
        Fingerprints = fingerprints;
        RelativePath = relativePath;
        Size = size;
    }

    public string RelativePath { get; }
    public long Size { get; }
    public IReadOnlyCollection<Fingerprint> Fingerprints { get; }
}

/*
 * Immutable description of one scanned file: its relative path, its size and its fingerprints.
 * Json.NET can build it through the constructor.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    public sealed class FileMetadata
    {
        public string RelativePath { get; }

        public long Size { get; }

        public IReadOnlyCollection<Fingerprint> Fingerprints { get; }

        [JsonConstructor]
        public FileMetadata(
            string relativePath,
            long size,
            IReadOnlyCollection<Fingerprint> fingerprints)
        {
            // Only the path is validated. Fingerprints may be null, and the size is stored as
            // given.
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

            Fingerprints = fingerprints;
            RelativePath = relativePath;
            Size = size;
        }
    }
}

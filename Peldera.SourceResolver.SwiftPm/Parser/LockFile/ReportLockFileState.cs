/*
 * Version state of a pin: branch, revision and version, each nullable. System.Text.Json attributes
 * give the JSON key for each property.
 */
using System;
using System.Text.Json.Serialization;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile
{
    public sealed class ReportLockFileState
    {
        [JsonPropertyName("branch")]
        public string? Branch { get; set; }

        [JsonPropertyName("revision")]
        public string? Revision { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }
    }
}

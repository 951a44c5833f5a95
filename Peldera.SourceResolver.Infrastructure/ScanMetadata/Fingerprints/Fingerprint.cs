/*
 * Typed fingerprint value whose type is written to JSON as its enum name, not a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

public sealed class Fingerprint
{
    [JsonConverter(typeof(StringEnumConverter))]
    public FingerprintType Type { get; set; }

    public string Value { get; set; }
}

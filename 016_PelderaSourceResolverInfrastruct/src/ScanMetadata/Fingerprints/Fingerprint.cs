/*
 * Pairs a fingerprint type with its value; the type is written to JSON as its enum name, not as a
 * number.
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

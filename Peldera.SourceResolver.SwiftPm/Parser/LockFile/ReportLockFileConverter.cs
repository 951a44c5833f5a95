/*
 * Reads a lock-file JSON object into a version-specific subclass, matching field names
 * case-insensitively. Versions 2 and 3 read a top-level pins array into their own pin shape. Any
 * other value, including a missing version, reads pins nested under an object field. Writing is
 * disabled.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.SwiftPm.Parser.LockFile;

public sealed class ReportLockFileConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(ReportLockFile);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var value = JObject.Load(reader);
        // A missing version field gives null, which reaches the default case.
        var version = value.GetValue(nameof(ReportLockFile.Version), StringComparison.OrdinalIgnoreCase)?.ToObject<int>();
        switch (version)
        {
            case 2:
                return new ReportLockFileV2(value.GetValue(nameof(ReportLockFile.Pins), StringComparison.OrdinalIgnoreCase)
                    ?.ToObject<ReportLockFilePinV2[]>());
            case 3:
                return new ReportLockFileV3(value.GetValue(nameof(ReportLockFile.Pins), StringComparison.OrdinalIgnoreCase)
                    ?.ToObject<ReportLockFilePinV3[]>());
            default:
                // A missing object or pins field gives a null pin array here rather than an
                // exception.
                return new ReportLockFileV1(value.GetValue("object", StringComparison.OrdinalIgnoreCase)
                    ?.ToObject<JObject>()
                    ?.GetValue(nameof(ReportLockFile.Pins), StringComparison.OrdinalIgnoreCase)
                    ?.ToObject<ReportLockFilePinV1[]>());
        }
    }

    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}

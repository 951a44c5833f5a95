/*
 * Base for one manifest's resolution result, holding the manifest file, module type, status and
 * message. Its JSON reading goes through a converter that inspects the payload and builds either
 * the V1 or the V2 subclass. The extension wraps one result as a sequence.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan {
    [JsonConverter(typeof(DependencyResolutionResultConverter))]
    public abstract class DependencyResolutionResult {
        public string PackageManagerFile { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResolvingModuleType ResolvingModuleType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DependencyResolverStatus DependencyResolverStatus { get; set; }
        public string Message { get; set; }
    }

    public sealed class DependencyResolutionResultConverter : JsonConverter {
        public override bool CanConvert(System.Type objectType) {
            return objectType == typeof(DependencyResolutionResult);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue,
            JsonSerializer serializer) {
            var jsonObject = JObject.Load(reader);
            // The case-insensitive key test alone picks the shape:
            // {"dependencies":[],"dependenciesPath":{}} becomes V2 even with an empty path map,
            // while a payload lacking that key becomes V1.
            return jsonObject.GetValue(nameof(DependencyResolutionResultV2.DependenciesPath), System.StringComparison.OrdinalIgnoreCase) is not null
                ? new DependencyResolutionResultV2(jsonObject)
                : new DependencyResolutionResultV1(jsonObject);
        }

        /// <summary>
        /// With CanWrite false the serializer does not call WriteJson and writes these objects
        /// itself.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            throw new System.NotSupportedException();
        }
    }

    public static class DependencyResolutionResultExtensions {
        /// <summary>
        /// Wraps one result in a one-element array for callers that take a sequence of results.
        /// </summary>
        public static IEnumerable<DependencyResolutionResult> ToArray(this DependencyResolutionResult source) {
            return new[] {source};
        }
    }
}

/*
 * Shape of a package's package.json, read only for its "dependencies" name-to-version map.
 */
using System.Text.Json.Serialization;

namespace Peldera.SourceResolver.Unity.DependencyResolution.Models;

public sealed class PackageModel
{
    [JsonInclude]
    [JsonPropertyName("dependencies")]
    public IDictionary<string, string> Dependencies = new Dictionary<string, string>();
}

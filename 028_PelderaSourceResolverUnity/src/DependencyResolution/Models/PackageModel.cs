using System.Text.Json.Serialization;

namespace Peldera.SourceResolver.Unity.DependencyResolution.Models;

/// <summary> Generic Unity package manifest (manifest.json/package.json) containing dependencies. </summary>
public sealed class PackageModel
{
    /// <summary> Gets or sets the dependencies declared in the package manifest. </summary>
    [JsonInclude]
    [JsonPropertyName("dependencies")]
    public IDictionary<string, string> Dependencies = new Dictionary<string, string>();
}

using System.Text.Json.Serialization;

namespace Peldera.SourceResolver.Unity.DependencyResolution.Models;

/// <summary> Unity manifest.json model containing dependencies. </summary>
public sealed class UnityDependencies
{
    /// <summary> Gets or sets the dependencies declared in the manifest.json. </summary>
    [JsonInclude]
    [JsonPropertyName("dependencies")]
    public IDictionary<string, string> Dependencies = new Dictionary<string, string>();
}

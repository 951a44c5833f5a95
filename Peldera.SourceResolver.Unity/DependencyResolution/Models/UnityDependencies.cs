/*
 * Shape of manifest.json; a null Dependencies means the file is not treated as a Unity manifest.
 */
using System.Text.Json.Serialization;

namespace Peldera.SourceResolver.Unity.DependencyResolution.Models;

public sealed class UnityDependencies
{   
    [JsonInclude]
    [JsonPropertyName("dependencies")]
    public IDictionary<string, string>? Dependencies;
}

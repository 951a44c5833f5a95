/*
 * Shape of the Unity lock file for System.Text.Json: a "dependencies" object mapping package names
 * to entries with version, depth, source and their own name-to-version dependencies.
 */
using System.Text.Json.Serialization;

namespace Peldera.SourceResolver.Unity.DependencyResolution.Models.LockFile;

public sealed class PackageLock
{
    /// <summary>
    /// JsonInclude is needed because System.Text.Json skips public fields by default; an absent key
    /// keeps the empty dictionary.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("dependencies")]
    public IDictionary<string, PackageLockDependencyEntry> Dependencies = new Dictionary<string, PackageLockDependencyEntry>();
}

public sealed class PackageLockDependencyEntry
{
    [property: JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// The resolver treats depth 0 as a direct dependency.
    /// </summary>
    [property: JsonInclude]
    [property: JsonPropertyName("depth")]
    public int Depth { get; init; }

    [property: JsonInclude]
    [property: JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    [property: JsonPropertyName("dependencies")]
    public IDictionary<string, string> Dependencies { get; init; } = new Dictionary<string, string>();
}

using System.Text.Json.Serialization;

namespace Peldera.SourceResolver.Unity.DependencyResolution.Models.LockFile;

/// <summary> Unity packages-lock.json root object containing dependencies. </summary>
public sealed class PackageLock
{
    /// <summary> Gets or sets the locked dependencies keyed by package name. </summary>
    [JsonInclude]
    [JsonPropertyName("dependencies")]
    public IDictionary<string, PackageLockDependencyEntry> Dependencies = new Dictionary<string, PackageLockDependencyEntry>();
}

/// <summary> Represents a dependency entry from packages-lock.json. </summary>
public sealed class PackageLockDependencyEntry
{
    /// <summary> Gets the version of the dependency. </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary> Gets the tree depth of the dependency in the lock file. </summary>
    [JsonInclude]
    [JsonPropertyName("depth")]
    public int Depth { get; init; }

    /// <summary> Gets the source of the dependency (registry:// or file://). </summary>
    [JsonInclude]
    [JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    /// <summary> Gets the direct dependencies of this dependency. </summary>
    [JsonPropertyName("dependencies")]
    public IDictionary<string, string> Dependencies { get; init; } = new Dictionary<string, string>();
}

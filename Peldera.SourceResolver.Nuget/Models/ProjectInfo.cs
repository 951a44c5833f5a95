/*
 * Holds the JSON shapes for the assets file's "project" section and for a lock file. The lock file
 * carries a format version and, for each target framework, entries keyed by package name with a
 * type, a resolved version and optional child dependencies.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Models;

public sealed class ProjectInfo
{
    [JsonProperty(PropertyName = "restore")]
    public ProjectRestoreInfo Restore { get; set; } = null!;
    [JsonProperty(PropertyName = "frameworks")]
    public Dictionary<string, ProjectFrameworks> Frameworks { get; set; } = null!;
}
public sealed class ProjectLockFile
{
    [JsonProperty(PropertyName = "version")]
    public int Version { get; set; }
    [JsonProperty(PropertyName = "dependencies")]
    public Dictionary<string, Dictionary<string, ProjectLockFileDependency>> TargetFrameWorks { get; set; } = null!;
}

// Empty dependencies => Missing "dependencies" property
public sealed class ProjectLockFileDependency
{
    [JsonProperty(PropertyName = "dependencies")]
    public Dictionary<string, string>? Dependencies { get; set; }
    /// <summary>
    /// StringEnumConverter reads "type" by enum member name, so a type string not found in
    /// NugetDependencyType fails deserialization.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public NugetDependencyType Type { get; set; }
    [JsonProperty(PropertyName = "resolved")]
    public string? Version { get; set; }
}

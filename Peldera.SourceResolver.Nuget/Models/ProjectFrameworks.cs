/*
 * Per-framework section of the assets file's project data, mapping each declared dependency name
 * to its target and version strings as written in JSON.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Models;

public sealed class ProjectFrameworks
{
    [JsonProperty(PropertyName = "dependencies")]
    public Dictionary<string, ProjectDependency> Dependencies { get; set; } = null!;
}

public sealed class ProjectDependency
{
    [JsonProperty(PropertyName = "target")]
    public string Target { get; set; } = null!;
    [JsonProperty(PropertyName = "version")]
    public string Version { get; set; } = null!;
}

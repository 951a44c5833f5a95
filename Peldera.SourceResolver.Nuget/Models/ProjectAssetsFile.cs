/*
 * Top-level project.assets.json shape: "targets" maps each framework to its package entries by
 * key, and "project" holds restore and framework data.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Models;

public sealed class ProjectAssetsFile
{
    [JsonProperty(PropertyName = "targets")]
    public Dictionary<string, Dictionary<string, ProjectAssetsDependency>> TargetFrameWorks { get; set; } = null!;
    [JsonProperty(PropertyName = "project")]
    public ProjectInfo ProjectInfo { get; set; } = null!;
}

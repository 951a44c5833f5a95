using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Models;

public sealed class ProjectAssetsDependency
{
    [JsonIgnore]
    public string PackageName { get; set; } = null!;
    [JsonIgnore]
    public string PackageVersion { get; set; } = null!;
    // Empty dependencies do not have extra field. Not using XDocument to easily structured model.
    [JsonProperty(PropertyName = "dependencies")]
    public Dictionary<string, string>? Dependencies { get; set; }
    [JsonProperty(PropertyName = "runtime")]
    public Dictionary<string, object>? Runtime { get; set; }
}

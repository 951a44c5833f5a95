/*
 * Restore section of the assets file. ProjectAssetsParser compares ProjectPath against the
 * manifest being scanned.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Models;

public sealed class ProjectRestoreInfo
{
    [JsonProperty(PropertyName = "projectPath")]
    public string ProjectPath { get; set; } = null!;
}

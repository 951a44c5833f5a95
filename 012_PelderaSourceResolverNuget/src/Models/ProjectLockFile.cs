/*
 * JSON shape of a NuGet lock file, read with Newtonsoft.Json; the nested dictionaries map target
 * framework, then package name, to each entry's type, resolved version and its own dependencies.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver.Nuget.Models
{
    public sealed class ProjectLockFile
    {
        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }

        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, Dictionary<string, ProjectLockFileDependency>> TargetFrameWorks { get; set; }
        /// <summary>
        /// Has no JSON mapping; callers set it after deserializing to record whether resolution was
        /// full or partial.
        /// </summary>
        public DependencyResolverStatus DependencyResolverStatus { get; set; }
    }

    public sealed class ProjectLockFileDependency
    {
        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, string> Dependencies { get; set; }

        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public NugetDependencyType Type { get; set; }

        [JsonProperty(PropertyName = "resolved")]
        public string? Version { get; set; }
    }
}

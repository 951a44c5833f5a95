/*
 * Describes one lock file entry: its own dependency name-to-version map, its type read from text,
 * and its resolved version.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver.Nuget.Models
{
    public sealed class ProjectLockFileDependency
    {
        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, string> Dependencies { get; set; }
        /// <summary>
        /// StringEnumConverter reads the type as its member name, so "Direct" maps to Direct rather
        /// than to a number.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public NugetDependencyType Type { get; set; }
        [JsonProperty(PropertyName = "resolved")]
        public string Version { get; set; }
    }

    public enum NugetDependencyType
    {
        Transitive,
        Direct,
        Project
    }
}

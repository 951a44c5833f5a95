/*
 * Holds a deserialized JSON lock file: a version number, a dependencies object mapping each outer
 * key to package names and entries, and a resolver status.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Nuget.Models
{
    public sealed class ProjectLockFile
    {
        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }
        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, Dictionary<string, ProjectLockFileDependency>> TargetFrameWorks { get; set; }
        /// <summary>
        /// Has no JsonProperty name, so it stays Unknown unless code sets it or the JSON carries
        /// this property name.
        /// </summary>
        public DependencyResolverStatus DependencyResolverStatus { get; set; } = DependencyResolverStatus.Unknown;
    }
}

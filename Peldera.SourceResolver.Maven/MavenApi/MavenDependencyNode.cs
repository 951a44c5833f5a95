/*
 * One artifact from the resolver's JSON, bound by property name through Newtonsoft.Json.
 * Aggregation builds a dependency from its coordinates and Scope, and checks its Failures to
 * decide whether a top-level node is skipped.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Maven.MavenApi;

internal class MavenDependencyNode
{
    public string ArtifactId { get; set; }
    public string GroupId { get; set; }
    public string Extension { get; set; }
    public string Classifier { get; set; }
    public string Version { get; set; }
    public ICollection<string> Repositories { get; set; }
    public string Scope { get; set; }
    public bool IsOptional { get; set; }
    public ICollection<ResolutionFailure> Failures { get; set; }
    public string PremanagedVersion { get; set; }
    public string PremanagedScope { get; set; }
    public HierarchicalMavenDependencyNode OverridingNode { get; set; }
    public bool NestedNodeResolutionFailed { get; set; }

    /// <summary>
    /// Example: group org.example, artifact lib and version 1.0 print as org.example:lib:1.0.
    /// </summary>
    public override string ToString() => $"{GroupId}:{ArtifactId}:{Version}";
}

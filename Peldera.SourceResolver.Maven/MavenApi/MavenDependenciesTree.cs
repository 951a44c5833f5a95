/*
 * Root object of the resolver's JSON output file. NativeMavenApiService walks
 * HierarchicalDependencies, and a null list there ends the run as a MavenApiException.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Maven.MavenApi;

internal class MavenDependenciesTree
{
    public ICollection<HierarchicalMavenDependencyNode> HierarchicalDependencies { get; set; }
    public ICollection<MavenDependencyNode> FlatDependencies { get; set; }
    public int DependenciesCount { get; set; }
    public int FailedResolutionsCount { get; set; }
}

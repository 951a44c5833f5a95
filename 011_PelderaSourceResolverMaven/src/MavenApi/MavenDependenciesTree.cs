/*
 * Root of the resolver's JSON output; NativeMavenApiService reads only HierarchicalDependencies
 * from it, leaving the flat list and counts unused.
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

/*
 * Resolver JSON node together with its children; a null NestedDependencies stops the recursion at
 * this node.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Maven.MavenApi;

internal class HierarchicalMavenDependencyNode : MavenDependencyNode
{
    public ICollection<HierarchicalMavenDependencyNode> NestedDependencies { get; set; }
}

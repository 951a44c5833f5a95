/*
 * A dependency node that also holds its children, giving the resolver's output a tree shape.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Maven.MavenApi;

internal class HierarchicalMavenDependencyNode : MavenDependencyNode
{
    public ICollection<HierarchicalMavenDependencyNode> NestedDependencies { get; set; }
}

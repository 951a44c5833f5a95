/*
 * Pairs one resolved dependency with the set of node ids of its children. The public constructor
 * stamps the dependency copy with a new Guid. Clone keeps the node id and copies the child set, so
 * a clone's children can be changed without touching the original's.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public sealed class DependencyNode
{
    public ResolvedDependencyV2 ResolvedDependency { get; }

    public HashSet<Guid> Children { get; }

    public DependencyNode(ResolvedDependencyV2 resolvedDependency)
    {
        ResolvedDependency = resolvedDependency.CloneDependency(Guid.NewGuid());
        Children = new HashSet<Guid>();
    }

    private DependencyNode(DependencyNode dependencyNode)
    {
        ResolvedDependency = dependencyNode.GetResolvedDependencyClone();
        Children = dependencyNode.GetChildrenClone();
    }

    private ResolvedDependencyV2 GetResolvedDependencyClone()
    {
        return ResolvedDependency.CloneDependency(ResolvedDependency.Id.NodeId);
    }

    private HashSet<Guid> GetChildrenClone()
    {
        return [..Children];
    }

    public DependencyNode Clone()
    {
        return new DependencyNode(this);
    }
}

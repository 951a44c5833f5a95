/*
 * Declares a store of dependency nodes: AddNode returns each node's Guid, AddChildDependency links
 * a child to its parent, the queries test by equivalence, by name or by the direct and dev flags,
 * and GetClonedDependencies returns the nodes keyed by Guid.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public interface IDependencyNodeManager
{
    void CleanData();
    Guid AddNode(ResolvedDependencyV2 dependency);
    void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency);
    bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency);
    bool ContainsDependency(string packageName, bool isDirect, bool isDev);
    bool ContainsAnyDirectDependency();
    bool ContainsAnyDependency();
    IDictionary<Guid, DependencyNode> GetClonedDependencies();
    void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency);
    void MarkAsNonDev(string name, string version);
}

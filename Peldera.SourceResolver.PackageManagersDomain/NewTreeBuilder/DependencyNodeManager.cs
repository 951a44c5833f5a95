/*
 * Builds a dependency graph whose nodes are deduplicated by GetHashCodeIgnoringNodeId, so
 * dependencies that differ only in node id share one node and one Guid. AddNode and
 * AddChildDependency register nodes and edges, and children are stored as node ids. The Mark
 * methods change flags in place and move the node to its new key, merging it into any node that
 * already holds that key. GetClonedDependencies hands out a copy keyed by node id, and CleanData
 * resets the graph.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public sealed class DependencyNodeManager : IDependencyNodeManager
{
    /// <summary>
    /// Keyed by the node-id-insensitive hash, not by node id, so there is at most one node per key.
    /// </summary>
    private Dictionary<int, DependencyNode> _dependencyNodes;

    public DependencyNodeManager()
    {
        _dependencyNodes = new Dictionary<int, DependencyNode>();
    }

    public void CleanData()
    {
        _dependencyNodes = new Dictionary<int, DependencyNode>();
    }

    /// <summary>
    /// Returns the existing node's id when an equivalent dependency is already stored, so adding
    /// the same package twice yields the same Guid.
    /// </summary>
    public Guid AddNode(ResolvedDependencyV2 dependency)
    {
        var hashCode = dependency.GetHashCodeIgnoringNodeId();

        if (_dependencyNodes.TryGetValue(hashCode, out var existingNode))
        {
            return existingNode.ResolvedDependency.Id.NodeId;
        }

        return AddNode(hashCode, dependency);
    }

    private Guid AddNode(int hashCode, ResolvedDependencyV2 dependency)
    {
        var node = new DependencyNode(dependency);
        _dependencyNodes.Add(hashCode, node);

        return node.ResolvedDependency.Id.NodeId;
    }

    public void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency)
    {
        var parentHashCode = parentDependency.GetHashCodeIgnoringNodeId();
        var childHashCode = childDependency.GetHashCodeIgnoringNodeId();

        // A parent that was never added is ignored, and the child is not added either.
        if (!_dependencyNodes.TryGetValue(parentHashCode, out var parentNode))
        {
            return;
        }

        if (_dependencyNodes.TryGetValue(childHashCode, out var childNode))
        {
            parentNode.Children.Add(childNode.ResolvedDependency.Id.NodeId);
            return;
        }

        // An unseen child is registered as a node on the spot; the HashSet ignores repeated edges.
        var childNodeId = AddNode(childHashCode, childDependency);
        parentNode.Children.Add(childNodeId);
    }

    public bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency)
    {
        var dependencyHashCode = dependency.GetHashCodeIgnoringNodeId();
        return _dependencyNodes.ContainsKey(dependencyHashCode);
    }

    public bool ContainsDependency(string packageName, bool isDirect, bool isDev)
    {
        return _dependencyNodes.Values.Any(p =>
            p.ResolvedDependency.IsDirect == isDirect &&
            p.ResolvedDependency.IsDevelopment == isDev &&
            p.ResolvedDependency.Id.Name == packageName);
    }

    public bool ContainsAnyDirectDependency()
    {
        return _dependencyNodes.Values.Any(p => p.ResolvedDependency.IsDirect);
    }

    public bool ContainsAnyDependency()
    {
        return _dependencyNodes.Values.Any();
    }

    public IDictionary<Guid, DependencyNode> GetClonedDependencies()
    {
        var dependencyNodesCloned = new Dictionary<Guid, DependencyNode>();

        foreach (var (_, dependencyNode) in _dependencyNodes)
        {
            dependencyNodesCloned.Add(dependencyNode.ResolvedDependency.Id.NodeId, dependencyNode.Clone());
        }

        return dependencyNodesCloned;
    }

    public void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency)
    {
        Mark(isDirectDependency, dependency => dependency.IsDirect = true);
    }

    public void MarkAsNonDev(string name, string version)
    {
        Mark(dependency => dependency.Id.Name == name && dependency.Id.Version == version,
            dependency => dependency.IsDevelopment = false);
    }

    private void Mark(Func<ResolvedDependency, bool> predicate, Action<ResolvedDependency> mark)
    {
        // Matches are collected into a list first because the loop below removes and adds
        // dictionary entries, which would break a live enumeration.
        IList<DependencyNode> dependencyNodes = _dependencyNodes.Values
            .Where(dependencyNode => predicate(dependencyNode.ResolvedDependency))
            .ToList();

        foreach (var dependencyNode in dependencyNodes)
        {
            // The hash is taken before and after the change because it may differ, and the entry
            // has to be moved to its new key.
            var oldHashCode = dependencyNode.ResolvedDependency.GetHashCodeIgnoringNodeId();

            mark(dependencyNode.ResolvedDependency);

            var newHashCode = dependencyNode.ResolvedDependency.GetHashCodeIgnoringNodeId();
            _dependencyNodes.Remove(oldHashCode);
            // If another node already holds the new key, this node stays out of the dictionary and
            // is folded into that one.
            if (!_dependencyNodes.TryAdd(newHashCode, dependencyNode))
            {
                MergeIntoExistingNode(dependencyNode, _dependencyNodes[newHashCode]);
            }
        }
    }

    /// <summary>
    /// Example: node a becomes equivalent to node b. Then b gains a's children except b itself.
    /// Every parent that listed a now lists b instead, except b, which just loses a so it does not
    /// point to itself.
    /// </summary>
    private void MergeIntoExistingNode(DependencyNode node, DependencyNode existingNode)
    {
        var oldNodeId = node.ResolvedDependency.Id.NodeId;
        var existingNodeId = existingNode.ResolvedDependency.Id.NodeId;
        existingNode.Children.UnionWith(node.Children.Where(id => id != existingNodeId));

        foreach (var parentNode in _dependencyNodes.Values)
        {
            if (parentNode.Children.Remove(oldNodeId) && parentNode != existingNode)
            {
                parentNode.Children.Add(existingNodeId);
            }
        }
    }
}

/*
 * Turns a flat list of text tree rows, each carrying its depth in Hierarchy, into dependencies and
 * parent-child links registered on an IDependencyResolutionService. Reversing the rows means that
 * a row's descendants, which follow it in the text, are processed before it. Finished rows are
 * parked in a dictionary keyed by depth, and a stack records which depths hold parked rows. A
 * shallower row adopts the set on top of the stack, and that entry is then cleared. Rows flagged
 * ShouldBeIgnored are dropped, but they hand their parked children up to their own depth.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

public static class TextTreeDependencyResolver<TIn> where TIn : ITextTreeRow
{
    public static void ResolveTreeDependencies(IEnumerable<TIn> resolvedDependencies,
        IDependencyResolutionService dependencyResolutionService)
    {
        // Reverses the rows; for example, A(0), B(1), C(2), D(1) becomes D, C, B, A.
        resolvedDependencies = resolvedDependencies.Reverse();
        BuildDependencies(dependencyResolutionService, new Queue<TIn>(resolvedDependencies));
    }

    private static void BuildDependencies(
        IDependencyResolutionService dependencyResolutionService,
        Queue<TIn> flatDependencies)
    {
        var savedHierarchies = new Stack<int>();
        var childrenForHierarchy = new Dictionary<int, ISet<ResolvedDependencyV2>>();

        // Guards the Min call below, which throws on an empty sequence.
        if (flatDependencies.Count == 0)
        {
            return;
        }

        // The shallowest depth present marks the direct dependencies, and it need not be zero.
        int rootHierarchy = flatDependencies.Select(x => x.Hierarchy).Min();

        while (flatDependencies.Count != 0)
        {
            var currentDependency = flatDependencies.Dequeue();
            int currentHierarchy = currentDependency.Hierarchy;
            var isDirect = currentHierarchy == rootHierarchy;

            // An ignored row is never added. If it has parked children, they move up to its depth,
            // or become direct if the row sits at root depth; without children, the row simply
            // vanishes.
            if (currentDependency.ShouldBeIgnored)
            {
                PromoteChildren(isDirect, currentHierarchy, savedHierarchies, dependencyResolutionService, childrenForHierarchy);
                continue;
            }

            var currentResolvedDependency = currentDependency.ToResolvedDependencyV2(isDirect);

            // Tracing D, C, B, A: D and C are added directly and parked at depths 1 and 2. B finds
            // depth 2 on top of the stack, adopts C, then joins D at depth 1. A then adopts both D
            // and B.
            if (HasChildren(currentHierarchy, savedHierarchies))
            {
                AddChildren(savedHierarchies, currentResolvedDependency, dependencyResolutionService, childrenForHierarchy);
            }
            else
            {
                var newId = dependencyResolutionService.AddDependency(currentResolvedDependency);
                // The service returns the id to use; the row's Id is rebuilt with the same name
                // and version so that later parents and NodeId lookups see the assigned value.
                currentResolvedDependency.Id = new ResolvedDependencyId(newId, currentResolvedDependency.Id.Name, currentResolvedDependency.Id.Version);
            }

            // Root rows are never parked, since no row above them can adopt them.
            if (!isDirect)
            {
                StoreDependenciesByHierarchy(currentHierarchy, savedHierarchies, childrenForHierarchy, new HashSet<ResolvedDependencyV2> { currentResolvedDependency });
            }
        }
    }

    private static bool HasChildren(int currentHierarchy, Stack<int> savedHierarchies)
    {
        // Only the stack top is checked; a deeper parked depth means the rows just processed are
        // this row's children.
        return savedHierarchies.Count != 0 && savedHierarchies.Peek() > currentHierarchy;
    }

    private static ISet<ResolvedDependencyV2> GetChildren(int hierarchyKey, IDictionary<int, ISet<ResolvedDependencyV2>> childrenForHierarchy)
    {
        if (!childrenForHierarchy.TryGetValue(hierarchyKey, out var children))
        {
            // Returns a fresh empty set that is not stored, so the parent is added with no
            // children.
            return new HashSet<ResolvedDependencyV2>();
        }

        return children;
    }

    private static void AddChildren(Stack<int> savedHierarchies, ResolvedDependencyV2 currentResolvedDependency, IDependencyResolutionService dependencyResolutionService, IDictionary<int, ISet<ResolvedDependencyV2>> childrenForHierarchy)
    {
        var popedHierarchy = savedHierarchies.Pop();
        var children = GetChildren(popedHierarchy, childrenForHierarchy);

        foreach (var child in children)
        {
            currentResolvedDependency.Children.Add(new ChildDependencyId(child.Id.Name, child.Id.Version));
        }

        // Child ids go into Children before AddDependency, while the AddChildDependency links need
        // the parent's assigned id and so come after it.
        var newId = dependencyResolutionService.AddDependency(currentResolvedDependency);

        currentResolvedDependency.Id = new ResolvedDependencyId(newId, currentResolvedDependency.Id.Name, currentResolvedDependency.Id.Version);

        foreach (var child in children)
        {
            dependencyResolutionService.AddChildDependency(currentResolvedDependency, child);
        }

        // Clearing the entry lets a later sibling subtree at the same depth start a new set and
        // push that depth again.
        childrenForHierarchy.Remove(popedHierarchy);
    }

    private static void PromoteChildren(
        bool isDirect,
        int currentHierarchy,
        Stack<int> savedHierarchies,
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<int, ISet<ResolvedDependencyV2>> childrenForHierarchy)
    {
        if (!HasChildren(currentHierarchy, savedHierarchies))
        {
            return;
        }

        var popedHierarchy = savedHierarchies.Pop();
        var children = GetChildren(popedHierarchy, childrenForHierarchy);

        if (isDirect)
        {
            // These children were already added as non-direct; they are matched by NodeId and
            // flagged direct because their ignored parent was a root row.
            dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency => children.FirstOrDefault(p => p.Id.NodeId == resolvedDependency.Id.NodeId) != null);
        }
        else
        {
            // Parks the children at the ignored row's depth, so the ignored row's parent adopts
            // them as if they were its own.
            StoreDependenciesByHierarchy(currentHierarchy, savedHierarchies, childrenForHierarchy, children);
        }

        childrenForHierarchy.Remove(popedHierarchy);
    }

    private static void StoreDependenciesByHierarchy(int currentHierarchy,
        Stack<int> savedHierarchies,
        IDictionary<int, ISet<ResolvedDependencyV2>> childrenForHierarchy,
        ISet<ResolvedDependencyV2> currentDependencies)
    {
        // A previous child for this hierarchy has already been added to childrenForHierarchy
        if (childrenForHierarchy.TryGetValue(currentHierarchy, out var existingChildren))
        {
            // Siblings at one depth share one set, and that depth stays on the stack only once.
            existingChildren.UnionWith(currentDependencies);
        }
        else
        {
            // This is the first row parked at this depth, so the depth is pushed for a shallower
            // row to find on top later.
            savedHierarchies.Push(currentHierarchy);
            childrenForHierarchy.Add(currentHierarchy, currentDependencies);
        }
    }
}

/*
 * Records a dependency graph for one resolution run and turns it into a
 * DependencyResolutionResult. Nodes, parent–child links and direct or non-dev marks are kept by
 * the injected IDependencyNodeManager, while this class keeps run-level state (status, module
 * type, package manager file, message) that is copied onto every result. A run is normally set up,
 * filled through AddDependency and AddChildDependency, and closed with EndDependencyResolution or
 * EndDependencyResolutionOldTree. The first end method walks the graph from its root nodes, keeps
 * only reachable nodes and then filters them by name and version. The old-tree method skips the
 * reachability step.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public sealed class DependencyResolutionService : IDependencyResolutionService
{
    private readonly IDependencyNodeManager _dependencyNodeManager;

    private readonly IExtendedLogger _logger;

    /// <summary>
    /// Starts each run as ShouldNotBeResolved (set in InitProperties) and is only changed through
    /// SetDependencyResolverStatus.
    /// </summary>
    private DependencyResolverStatus _dependencyResolverStatus;

    /// <summary>
    /// Stamped onto every potential private package, so SetResolvingModuleType must be called
    /// before AddPotentialPrivatePackage for those nodes to carry the right type.
    /// </summary>
    private ResolvingModuleType _resolvingModuleType;

    private string _packageManagerFile;

    private string _message;

    public DependencyResolutionService(IDependencyNodeManager dependencyNodeManager, IExtendedLogger logger)
    {
        _dependencyNodeManager = dependencyNodeManager;
        _logger = logger;
        InitProperties();
    }

    /// <summary>
    /// Drops every collected node and restores the run-level fields to their InitProperties
    /// defaults, so one instance can serve another run.
    /// </summary>
    public void ResetDependencyResolution()
    {
        _dependencyNodeManager.CleanData();
        InitProperties();
    }
    public void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency)
    {
        _dependencyNodeManager.MarkDependenciesAsDirect(isDirectDependency);
    }

    public void MarkDependencyAsNonDev(string name, string version)
    {
        _dependencyNodeManager.MarkAsNonDev(name, version);
    }

    public bool HasDependencies()
    {
        return _dependencyNodeManager.ContainsAnyDependency();
    }
    public Guid AddDependency(ResolvedDependencyV2 dependency)
    {
        return _dependencyNodeManager.AddNode(dependency);
    }

    /// <summary>
    /// Null lists are treated as empty. Production packages are handled before development ones,
    /// and each is added only when the node manager does not already hold it.
    /// </summary>
    public void AddPotentialPrivatePackage(
        IEnumerable<Package> potentialPrivateProd = null,
        IEnumerable<Package> potentialPrivateDev = null)
    {
        potentialPrivateProd ??= new List<Package>();
        potentialPrivateDev ??= new List<Package>();

        CollectPrivateDependencies(potentialPrivateProd);
        CollectPrivateDependencies(potentialPrivateDev, true);
    }

    /// <summary>
    /// Each new package becomes a node with an empty Guid, marked direct and potentially private,
    /// with isDev as given. A package with a blank or whitespace version is logged and skipped
    /// rather than added.
    /// </summary>
    private void CollectPrivateDependencies(
        IEnumerable<Package> potentialPrivatePackages,
        bool isDev = false)
    {
        foreach (Package p in potentialPrivatePackages)
        {
            if (!_dependencyNodeManager.ContainsDependency(p.Name, true, isDev))
            {
                if (string.IsNullOrWhiteSpace(p.Version))
                {
                    _logger.Info($"Potential private package {p.Name} will not be added due to empty version.");
                    continue;
                }

                var resolvedDependency = new ResolvedDependencyV2(
                    Guid.Empty,
                    p.Name,
                    p.Version,
                    true,
                    isDev,
                    _resolvingModuleType,
                    potentialPrivate: true);

                // The Guid returned by the node manager is not kept, so the log line below reports
                // the Id that is held on the dependency object.
                AddDependency(resolvedDependency);

                _logger.Info($"Adding package {resolvedDependency.Id} as potential private");
            }
        }
    }

    public void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency)
    {
        _dependencyNodeManager.AddChildDependency(parentDependency, childDependency);
    }

    public bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency)
    {
        return _dependencyNodeManager.ContainEquivalentOfDependency(dependency);
    }

    public DependencyResolverStatus GetDependencyResolverStatus()
    {
        return _dependencyResolverStatus;
    }

    public void SetPackageManagerFile(string packageManagerFile)
    {
        _packageManagerFile = packageManagerFile;
    }

    public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType)
    {
        _resolvingModuleType = resolvingModuleType;
    }

    public void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus)
    {
        _dependencyResolverStatus = dependencyResolverStatus;
    }

    public void SetMessage(string message)
    {
        _message = message;
    }

    /// <summary>
    /// When no direct dependency exists, the result carries a null dependency list but still
    /// reports status, module type, file and message. Otherwise nodes are taken from
    /// GetClonedDependencies, path trees are built from the root nodes, and only nodes found in
    /// those trees and matching the optional name/version lists are converted to V1.
    /// </summary>
    public DependencyResolutionResult EndDependencyResolution(IEnumerable<ResolvedDependencyId> dependencies = null, IEnumerable<ResolvedDependencyId> devDependencies = null)
    {
        if (!_dependencyNodeManager.ContainsAnyDirectDependency())
        {
            return new DependencyResolutionResult(null)
            {
                PackageManagerFile = _packageManagerFile,
                ResolvingModuleType = _resolvingModuleType,
                DependencyResolverStatus = _dependencyResolverStatus,
                Message = _message
            };
        }

        var dependencyNodes = _dependencyNodeManager.GetClonedDependencies();
        var dependencyPath = BuildDependenciesPath(dependencyNodes, dependencies, devDependencies);
        var filteredDependencies = GetFilteredDependencies(dependencyNodes.Values, dependencies, devDependencies, dependencyPath);

        return new DependencyResolutionResult(ToResolvedDependenciesV1(filteredDependencies, dependencyNodes))
        {
            PackageManagerFile = _packageManagerFile,
            ResolvingModuleType = _resolvingModuleType,
            DependencyResolverStatus = _dependencyResolverStatus,
            Message = _message
        };
    }

    /// <summary>
    /// Same early return as EndDependencyResolution, but the output is filtered only by the
    /// optional name/version lists, with no check that a node is reachable from a root.
    /// </summary>
    public DependencyResolutionResult EndDependencyResolutionOldTree(IEnumerable<ResolvedDependencyId> dependencies = null, IEnumerable<ResolvedDependencyId> devDependencies = null)
    {
        if (!_dependencyNodeManager.ContainsAnyDirectDependency())
        {
            return new DependencyResolutionResult(null)
            {
                PackageManagerFile = _packageManagerFile,
                ResolvingModuleType = _resolvingModuleType,
                DependencyResolverStatus = _dependencyResolverStatus,
                Message = _message
            };
        }

        var resolvedDependenciesOld = ResolvedDependenciesOldTree(dependencies, devDependencies);

        return new DependencyResolutionResult(resolvedDependenciesOld)
        {
            PackageManagerFile = _packageManagerFile,
            ResolvingModuleType = _resolvingModuleType,
            DependencyResolverStatus = _dependencyResolverStatus,
            Message = _message
        };
    }

    /// <summary>
    /// Called from the constructor and from ResetDependencyResolution, so both leave an empty node
    /// manager and empty strings for file and message.
    /// </summary>
    private void InitProperties()
    {
        _dependencyResolverStatus = DependencyResolverStatus.ShouldNotBeResolved;
        _resolvingModuleType = ResolvingModuleType.Unknown;
        _packageManagerFile = string.Empty;
        _dependencyNodeManager.CleanData();
        _message = string.Empty;
    }

    /// <summary>
    /// With no lists, the roots are the nodes already marked direct. Otherwise the roots are nodes
    /// whose name and version appear in either list, with development matches placed before
    /// production ones.
    /// </summary>
    private static IEnumerable<DependencyNode> GetRootDependencies(IEnumerable<DependencyNode> dependencyNodes, IEnumerable<ResolvedDependencyId> dependencies, IEnumerable<ResolvedDependencyId> devDependencies)
    {
        if (dependencies == null && devDependencies == null)
        {
            return dependencyNodes.Where(depNode => depNode.ResolvedDependency.IsDirect);
        }

        var returnDeps = new List<DependencyNode>();

        if (devDependencies != null)
        {
            returnDeps = returnDeps.Concat(dependencyNodes
                .Where(depNode => devDependencies
                    .Any(resolvedDependencyId => SameNameAndVersion(depNode, resolvedDependencyId)))).ToList();
        }

        if (dependencies != null)
        {
            returnDeps = returnDeps.Concat(dependencyNodes
                .Where(depNode => dependencies.Any(resolvedDependencyId => SameNameAndVersion(depNode, resolvedDependencyId)))).ToList();
        }

        return returnDeps;
    }

    /// <summary>
    /// Maps each root's NodeId to a tree of everything reachable below it; the root itself is a key
    /// here, not part of its own tree.
    /// </summary>
    private Dictionary<System.Guid, DependencyPath> BuildDependenciesPath(
        IDictionary<Guid, DependencyNode> dependencyNodes,
        IEnumerable<ResolvedDependencyId> dependencies,
        IEnumerable<ResolvedDependencyId> devDependencies)
    {
        var rootDependencies = GetRootDependencies(dependencyNodes.Values, dependencies, devDependencies);
        return rootDependencies.ToDictionary(
            dependencyNode => dependencyNode.ResolvedDependency.Id.NodeId,
            dependencyNode => BuildDependencyPath(dependencyNodes, dependencyNode.Children));
    }

    /// <summary>
    /// Iterative depth-first walk. Every stack entry carries its own copy of the ids on its
    /// ancestor chain, so a node is skipped only when it would repeat on the same path. A node
    /// reached through two branches is expanded under both. Example: with children A→B and B→A
    /// under one root, the trees become A→B→A and B→A→B, and the inner A and B are left as leaves.
    /// </summary>
    private static DependencyPath BuildDependencyPath(IDictionary<Guid, DependencyNode> dependencyNodes, IEnumerable<Guid> children)
    {
        var rootPath = new DependencyPath();
        var nodesToVisit = new Stack<(Guid, DependencyPath, ISet<Guid>)>();
        AddNodesToStack(nodesToVisit, rootPath, children, new HashSet<Guid>());

        if (nodesToVisit.IsNullOrEmpty()) {
            return rootPath;
        }

        var (currentDependencyGuid, currentDependencyPath, previousGuids) = nodesToVisit.Pop();
        while (currentDependencyGuid != Guid.Empty) {
            // A child id missing from the dictionary is not expanded, but it stays as an empty
            // entry in the path because AddNodesToStack attached it before the visit.
            dependencyNodes.TryGetValue(currentDependencyGuid, out var currentDependency);

            if (currentDependency is null) {
                (currentDependencyGuid, currentDependencyPath, previousGuids) = PopValue(nodesToVisit);
                continue;
            }

            if (previousGuids.Contains(currentDependencyGuid)) {
                (currentDependencyGuid, currentDependencyPath, previousGuids) = PopValue(nodesToVisit);
                continue;
            }

            // Marked before the children are pushed, so every child's copied set includes this
            // node.
            previousGuids.Add(currentDependencyGuid);
            
            AddNodesToStack(nodesToVisit, currentDependencyPath, currentDependency.Children, previousGuids);

            (currentDependencyGuid, currentDependencyPath, previousGuids) = PopValue(nodesToVisit);
        }

        return rootPath;
    }
    
    /// <summary>
    /// Returns a tuple with Guid.Empty when the stack is empty, and the loop above uses that as its
    /// stop signal.
    /// </summary>
    private static (Guid, DependencyPath, ISet<Guid>) PopValue(Stack<(Guid, DependencyPath, ISet<Guid>)> nodesToVisit) {
        if (!nodesToVisit.IsNullOrEmpty()) {
            return nodesToVisit.Pop();
        }
        return (Guid.Empty, null, null);
    }

    /// <summary>
    /// The path entry is attached to its parent before the child is visited. Each child gets a
    /// fresh copy of previousGuids so that sibling branches do not share visited marks.
    /// </summary>
    private static void AddNodesToStack(
        Stack<(Guid, DependencyPath, ISet<Guid>)> nodesToVisit,
        DependencyPath currentPath,
        IEnumerable<Guid> children,
        ISet<Guid> previousGuids)
    {
        foreach (var (child, newDependencyPath) in children.Select(child => (child, new DependencyPath()))) {
            currentPath.Children.Add(child, newDependencyPath);
            nodesToVisit.Push((child, newDependencyPath, new HashSet<Guid>(previousGuids)));
        }
    }

    /// <summary>
    /// Filters the cloned nodes only by the optional lists; with both lists null, every node is
    /// returned.
    /// </summary>
    private IEnumerable<ResolvedDependencyV1> ResolvedDependenciesOldTree(IEnumerable<ResolvedDependencyId> dependencies, IEnumerable<ResolvedDependencyId> devDependencies)
    {
        var dependencyNodes = _dependencyNodeManager.GetClonedDependencies();
        return ToResolvedDependenciesV1(GetFilteredDependencies(dependencyNodes.Values, dependencies, devDependencies), dependencyNodes);
    }

    /// <summary>
    /// Child Guids are turned into ResolvedDependencyId values by lookup in the full node
    /// dictionary. Children with no entry are left out. Children that exist but were removed by
    /// filtering are still listed.
    /// </summary>
    private static IEnumerable<ResolvedDependencyV1> ToResolvedDependenciesV1(IEnumerable<DependencyNode> nodes, IDictionary<Guid, DependencyNode> dependencyNodes)
    {
        var resolvedDependencies = new List<ResolvedDependencyV1>();
        foreach (DependencyNode dependencyNode in nodes)
        {
            var childrenIDs = new List<ResolvedDependencyId>();
            foreach (Guid child in dependencyNode.Children)
            {
                if (dependencyNodes.TryGetValue(child, out DependencyNode childDependencyNode))
                {
                    childrenIDs.Add(childDependencyNode.ResolvedDependency.Id);
                }
            }

            resolvedDependencies.Add( CreateResolvedDependencyV1(dependencyNode.ResolvedDependency, childrenIDs));
        }

        return resolvedDependencies;
    }

    /// <summary>
    /// Collects root keys and all descendants in pre-order into one shared list. Union removes
    /// repeats, so an id reached by several paths appears once.
    /// </summary>
    private static IEnumerable<Guid> GetFlatPath(
        IDictionary<Guid, DependencyPath> dependencyPath,
        List<Guid> flatPath = null)
    {
        flatPath ??= new List<Guid>();

        foreach (KeyValuePair<Guid, DependencyPath> depPath in dependencyPath)
        {
            flatPath.Add(depPath.Key);
            flatPath = flatPath.Union(GetFlatPath(depPath.Value.Children, flatPath)).ToList();
        }

        return flatPath;
    }

    /// <summary>
    /// Keeps only nodes whose NodeId occurs anywhere in the path trees, then applies the
    /// name/version filter. Contains on the list is a linear scan for each node.
    /// </summary>
    private IEnumerable<DependencyNode> GetFilteredDependencies(IEnumerable<DependencyNode> dependencyNodes, IEnumerable<ResolvedDependencyId> dependencies, IEnumerable<ResolvedDependencyId> devDependencies, IDictionary<Guid, DependencyPath> dependencyPath)
    {
        var flatPath = GetFlatPath(dependencyPath);

        return GetFilteredDependencies(
            dependencyNodes.Where(dependencyNode => flatPath.Contains(dependencyNode.ResolvedDependency.Id.NodeId)), 
            dependencies, 
            devDependencies);
    }

    /// <summary>
    /// With both lists null, the input is returned unchanged. Otherwise development matches come
    /// first and production matches are appended.
    /// </summary>
    private static IEnumerable<DependencyNode> GetFilteredDependencies(IEnumerable<DependencyNode> dependencyNodes, IEnumerable<ResolvedDependencyId> dependencies, IEnumerable<ResolvedDependencyId> devDependencies)
    {
        var dependenciesToReturn = new List<DependencyNode>();

        if (devDependencies != null)
        {
            foreach (DependencyNode dependencyNode in dependencyNodes)
            {
                ResolvedDependencyId devDependencyId = devDependencies.FirstOrDefault(resolvedDependencyId => SameNameAndVersion(dependencyNode, resolvedDependencyId));
                if (devDependencyId != null)
                {
                    // Changes the ResolvedDependency object of the node that was passed in, so the
                    // development flag is visible to anything holding the same node.
                    dependencyNode.ResolvedDependency.IsDevelopment = true;
                    dependenciesToReturn.Add(dependencyNode);
                }
            }
        }

        if (dependencies != null)
        {
            dependenciesToReturn.AddRange(dependencyNodes.Where(dependencyNode => dependencies.Any(resolvedDependencyId => SameNameAndVersion(dependencyNode, resolvedDependencyId))));
        }

        return devDependencies == null && dependencies == null
            ? dependencyNodes
            : dependenciesToReturn;
    }

    /// <summary>
    /// Accepts a ResolvedDependencyId as a Package and compares Id.Name and Id.Version with string
    /// equality, which is exact and case-sensitive.
    /// </summary>
    private static bool SameNameAndVersion(DependencyNode depNode, Package resolvedDependencyId)
    {
        return depNode.ResolvedDependency.Id.Name == resolvedDependencyId.Name &&
               depNode.ResolvedDependency.Id.Version == resolvedDependencyId.Version;
    }

    /// <summary>
    /// Carries every flag of the resolved dependency over to the V1 shape and attaches the
    /// already-resolved child ids.
    /// </summary>
    private static ResolvedDependencyV1 CreateResolvedDependencyV1(ResolvedDependency resolvedDependency, List<ResolvedDependencyId> children)
    {
        return new ResolvedDependencyV1(resolvedDependency.Id, resolvedDependency.IsDirect,
            resolvedDependency.IsDevelopment,
            resolvedDependency.ResolvingModuleType,
            resolvedDependency.IsPluginDependency,
            resolvedDependency.IsTestDependency,
            resolvedDependency.AdditionalData,
            resolvedDependency.TargetFrameworks,
            resolvedDependency.PotentialPrivate,
            resolvedDependency.IsNpmVerified)
        {
            Children = children
        };
    }
}

/*
 * Turns the text of a Go module graph into dependencies registered with the dependency resolution
 * service. Each non-empty line is read as a parent and a child separated by spaces. The lines are
 * first folded into two dictionaries keyed by the cleaned module string: one holds a single
 * ResolvedDependencyV2 per key, the other each parent's child objects. Only after the whole graph
 * is read are the dependencies and their child links pushed to the service. Because lookups reuse
 * the stored object for a key, a module seen on many lines is one object that gathers all its
 * children and its direct flag.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.GoModules.GraphParser;

public sealed class GraphParserService : IGraphParserService
{
    private readonly IExtendedLogger _logger;

    public GraphParserService(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph)
    {
        Dictionary<string, ResolvedDependencyV2> resolvedDependencies = new();
        Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren = new();
        var graphLines = GetGraphLines(graph);
        ConvertGraphToResolveDependencies(graphLines, resolvedDependencies, resolvedDependenciesChildren);

        // Each stored dependency is added once, then linked to every child object gathered for its
        // key. Keys with no children carry the empty list created by UpdateValues.
        foreach ((string parentDependencyKey, ResolvedDependencyV2 parentResolvedDependency) in resolvedDependencies)
        {
            dependencyResolutionService.AddDependency(parentResolvedDependency);
            if (resolvedDependenciesChildren.TryGetValue(parentDependencyKey, out var children))
            {
                foreach (var child in children)
                {
                    dependencyResolutionService.AddChildDependency(parentResolvedDependency, child);
                }
            }
        }
    }

    private void ConvertGraphToResolveDependencies(IEnumerable<string> graphLines,
        Dictionary<string, ResolvedDependencyV2> resolvedDependencies,
        Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
    {
        foreach (var graphLine in graphLines)
        {
            var elements = graphLine.Split(' ',StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than two fields are logged and skipped; fields past the second are
            // ignored.
            if (elements.Length < 2)
            {
                _logger.Error("Failed to parse Go Modules graph line");
                continue;
            }

            bool dependencyIsDirect = !elements[0].Contains('@');

            string parentKey = CleanChildKey(GetElementAtOrDefault(elements, 0));
            string childKey = GetElementAtOrDefault(elements, 1);
            childKey = CleanChildKey(childKey);
            
            _logger.Debug($"Processing Parent: {parentKey} with Child: {childKey}");
            
            resolvedDependencies.TryGetValue(parentKey, out var parentResolvedDependency);
            resolvedDependencies.TryGetValue(childKey, out var childResolvedDependency);
            
            childResolvedDependency ??= CreateResolvedDependencyV2(childKey, dependencyIsDirect);
            // The OR keeps a dependency direct once any line has shown it as direct, even if it
            // was first created from an indirect line.
            childResolvedDependency.IsDirect |= dependencyIsDirect;
            
            // The main module itself is never stored, because parents are only created and kept
            // for indirect lines.
            if (!dependencyIsDirect)
            {
                parentResolvedDependency ??= CreateResolvedDependencyV2(parentKey, false);
                var dependencyChild = new ChildDependencyId(childResolvedDependency.Id.Name, childResolvedDependency.Id.Version);
                // In the parser, we might encounter the same parent and childs multiple times
                // We need to check if the parent and child already exists
                if (!parentResolvedDependency
                        .Children
                        .Contains(dependencyChild))
                {
                    parentResolvedDependency.Children.Add(dependencyChild);
                    // Reuses the parent's existing list if there is one; otherwise a new list is
                    // created. The TryAdd below stores a new list and does nothing for an existing
                    // one.
                    if (!resolvedDependenciesChildren.TryGetValue(parentKey, out var parentResolvedDependencyChildren))
                    {
                        parentResolvedDependencyChildren = new List<ResolvedDependencyV2>();
                    }
                    parentResolvedDependencyChildren.Add(childResolvedDependency);
                    resolvedDependenciesChildren.TryAdd(parentKey, parentResolvedDependencyChildren);
                }

                // TryAdd stores only the first object for a key. Later lines fetch that same
                // object, so after the first time this call changes nothing.
                UpdateValues(parentKey, parentResolvedDependency, resolvedDependencies, resolvedDependenciesChildren);
            }

            UpdateValues(childKey, childResolvedDependency, resolvedDependencies, resolvedDependenciesChildren);
        }
    }

    private static string CleanChildKey(string key)
    {
        return key
            .Replace("+incompatible", "")
            .Trim();
    }

    private static void UpdateValues(string key, ResolvedDependencyV2 value, Dictionary<string, ResolvedDependencyV2> resolvedDependencies, Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
    {
        resolvedDependencies.TryAdd(key, value);
        resolvedDependenciesChildren.TryAdd(key, new List<ResolvedDependencyV2>());
    }

    private static IEnumerable<string> GetGraphLines(string graph)
        => graph.Split(new [] {"\r\n", "\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);

    private static ResolvedDependencyV2 CreateResolvedDependencyV2(string dependencyKey, bool isDirect)
    {
        // Splits the key at @ into name and version. A key without @ gets an empty version, and a
        // key with extra @ parts keeps only the first two.
        string[] split = dependencyKey.Split("@", StringSplitOptions.RemoveEmptyEntries);
        string name = GetElementAtOrDefault(split, 0);
        string version = GetElementAtOrDefault(split, 1);
        
        return new ResolvedDependencyV2(Guid.NewGuid(), name , version, isDirect, false,
            ResolvingModuleType.GoModules, false, false, null, null, null, false, false);
    }

    /// <summary>
    /// Returns an empty string instead of null when the index is past the end, so keys, names and
    /// versions built from it are never null.
    /// </summary>
    private static string GetElementAtOrDefault(IEnumerable<string> array, int index)
    {
        var element = array.ElementAtOrDefault(index);
        if (element == null)
            return string.Empty;

        return element.Trim();
    }
}

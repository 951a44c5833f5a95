/*
 * Parses a text dependency graph of "parent child" lines into ResolvedDependencyV2 objects and
 * pushes them into the resolution service. A first pass builds a map from cleaned module@version
 * key to dependency and a map from key to its child dependencies; a second pass adds every
 * dependency to the service and then links it to its children. A line whose first token has no '@'
 * marks its second token as direct and creates no parent entry.
 */
using System;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.GoModules.GraphParser;

public sealed class GraphParserService: IGraphParserService
{
    private readonly IExtendedLogger _logger;
    public GraphParserService(IExtendedLogger logger)
    {
        _logger = logger;
    }
    public void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph)
    {
        var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();
        var resolvedDependenciesChildren = new Dictionary<string, List<ResolvedDependencyV2>>();
        var graphLines = GetGraphLines(graph);

        ConvertGraphToResolveDependencies(graphLines, resolvedDependencies, resolvedDependenciesChildren);

        // Each dependency is added before its children are linked; every stored key also has a
        // child list, often empty, created by UpdateValues.
        foreach (var (key, value) in resolvedDependencies)
        {
            dependencyResolutionService.AddDependency(value);

            if (resolvedDependenciesChildren.TryGetValue(key, out var childDependencies))
            {
                foreach (var resolvedDependency in childDependencies)
                {
                    dependencyResolutionService.AddChildDependency(value, resolvedDependency);
                }
            }
        }
    }

    private void ConvertGraphToResolveDependencies(IEnumerable<string> graphLines, Dictionary<string, ResolvedDependencyV2> resolvedDependencies, Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
    {
        foreach (var graphLine in graphLines)
        {
            var lineDependencies = graphLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Lines with fewer than two tokens are logged and skipped; tokens after the second are
            // ignored.
            if (lineDependencies.Length < 2)
            {
                _logger.LogError("Failed to parse Go Modules graph line");
                continue;
            }

            // Determine if it's a root "null" dependency or not
            var isDirect = !lineDependencies[0].Contains("@");

            // Keys drop "+incompatible", so v2.0.0+incompatible and v2.0.0 of one module share one
            // entry.
            var dependencyKey = CleanChildKey(GetElementAtOrDefault(lineDependencies, 0));
            var childDependencyKey = GetElementAtOrDefault(lineDependencies, 1);
            childDependencyKey = CleanChildKey(childDependencyKey);

            // Current Dependency
            resolvedDependencies.TryGetValue(dependencyKey, out var parentDependency);

            // Child Dependency
            resolvedDependencies.TryGetValue(childDependencyKey, out var dependency);
            // Existing entries are reused so one module@version maps to a single object; IsDirect
            // is OR-ed, so a module listed under the root on any line stays direct.
            dependency ??= CreateResolvedDependencyV2(childDependencyKey, isDirect);

            dependency.IsDirect |= isDirect;

            if (!isDirect)
            {
                // Parent
                if (parentDependency is null)
                {
                    parentDependency = CreateResolvedDependencyV2(dependencyKey, false);
                }

                var childDependen = new ChildDependencyId(dependency.Id.Name, dependency.Id.Version);

                if (!parentDependency.Children.Contains(childDependen))
                {
                    parentDependency.Children.Add(childDependen);

                    // Update tree Graph
                    if (!resolvedDependenciesChildren.TryGetValue(dependencyKey, out var listDependencies))
                    {
                        listDependencies = new List<ResolvedDependencyV2>();
                    }
                    listDependencies.Add(dependency);
                    // TryAdd stores a newly created list; when the list already existed it was
                    // changed in place, so the no-op is enough.
                    resolvedDependenciesChildren.TryAdd(dependencyKey, listDependencies);
                }

                UpdateValues(dependencyKey, parentDependency, resolvedDependencies, resolvedDependenciesChildren);
            }

            UpdateValues(childDependencyKey, dependency, resolvedDependencies, resolvedDependenciesChildren);
        }
    }
    
    private static string CleanChildKey(string key)
    {
        return key.Replace("+incompatible", "").Trim();
    }

    /// <summary>
    /// TryAdd keeps the first object and list stored for a key; later calls for the same key change
    /// nothing.
    /// </summary>
    private static void UpdateValues(string key, ResolvedDependencyV2 value, Dictionary<string, ResolvedDependencyV2> resolvedDependencies, Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
    {
        resolvedDependencies.TryAdd(key, value);
        resolvedDependenciesChildren.TryAdd(key, new List<ResolvedDependencyV2>());
    }

    private static IEnumerable<string> GetGraphLines(string graph)
    {
        // Splits on CRLF, LF and the platform newline, dropping blank lines.
        return graph.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static ResolvedDependencyV2 CreateResolvedDependencyV2(string dependencyKey, bool isDirect)
    {
        // A key without '@', such as a root module path, gets an empty version; each call makes a
        // fresh Guid id.
        var dependencyData = dependencyKey.Split("@", StringSplitOptions.RemoveEmptyEntries);
        var name = GetElementAtOrDefault(dependencyData, 0);
        var version = GetElementAtOrDefault(dependencyData, 1);

        return new ResolvedDependencyV2(Guid.NewGuid(), name, version, isDirect,
            false, ResolvingModuleType.PackageManager, default);
    }

    /// <summary>
    /// Returns the trimmed element, or an empty string when the index is past the end.
    /// </summary>
    private static string GetElementAtOrDefault(IEnumerable<string> array, int index)
    {
        var dependencyKey = array.ElementAtOrDefault(index);

        if (dependencyKey is null)
        {
            return string.Empty;
        }

        return dependencyKey.Trim();
    }
}

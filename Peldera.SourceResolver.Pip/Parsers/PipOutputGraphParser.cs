/*
 * Builds a dependency graph from DOT-style text. Node lines map a lowercase key to a display name
 * and version, and edge lines map each parent key to its child keys and record every key that
 * appears as a child. Each node becomes a ResolvedDependencyV2. It is direct when the caller lists
 * it or when it never appears as a child, and a matching potentially private package overrides its
 * version. Children are attached from the edges, and a second pass then registers every
 * parent-child link with the resolution service once all nodes exist.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

#endregion

namespace Peldera.SourceResolver.Pip.Parsers;

public sealed class PipOutputGraphParser(IExtendedLogger logger) : IPipOutputGraphParser
{
    /// <summary>
    /// Quotes are optional and names cannot contain quotes or whitespace. `"flask" -&gt; "click"`
    /// gives source "flask" and target "click".
    /// </summary>
    private const string MatchEdgesRegex = @"""*(?<source>[^""\s]+)""*\s+->\s+""*(?<target>[^""\s]+)""*";
    /// <summary>
    /// Needs leading whitespace and a label of name, a literal "\n", then version. `  "flask"
    /// [label="Flask\n3.0.0"]` gives package "flask", name "Flask" and version "3.0.0".
    /// </summary>
    private const string MatchNodesRegex = @"\s+""*(?<package>[^\""]+)""*\s+\[label=""(?<name>\S+)\\n(?<version>\S+)""\]";

    public void Parse(
        IDependencyResolutionService dependencyResolutionService,
        ISet<string>                 directDependencies,
        IEnumerable<Package>         potentialPrivate,
        string                       outputGraph
    ) {
        // This changes the caller's set, so a "pip" node is always treated as direct, even when
        // another node points to it.
        directDependencies.Add("pip");
        IDictionary<string, (string, string)> nodes = GetNodes(outputGraph);
        (IDictionary<string, ISet<string>> edges, ISet<string> allChildren) = GetEdges(outputGraph);

        Dictionary<string, ResolvedDependencyV2> resolvedDependencies = new();
        foreach ((string key, (string packageName, string packageVersion)) in nodes)
        {
            var resolvedDependency = CreateResolvedDependency(
                packageName,
                packageVersion,
                directDependencies.Contains(key) || !allChildren.Contains(key)
            );
            // Package names are compared with the lowercase node key by exact string equality.
            var potentialPrivatePackage = potentialPrivate.FirstOrDefault(
                dep => dep.Name == key
            );

            if (potentialPrivatePackage is not null)
            {
                resolvedDependency.PotentialPrivate = true;

                // The version from the requirements entry replaces the one in the graph.
                resolvedDependency.Id.Version = potentialPrivatePackage.Version;
            }

            // Children are collected only when this key is newly registered.
            if (resolvedDependencies.TryAdd(key, resolvedDependency))
            {
                if (edges.TryGetValue(key, out ISet<string>? childrenNames))
                    foreach (var childName in childrenNames)
                        if (nodes.TryGetValue(childName, out (string childName, string childVersion) child))
                        {
                            (string childNameKey, string childVersion) = child;
                            // The child is recorded by its display name and version, not by its
                            // key.
                            resolvedDependency.Children.Add(
                                new ChildDependencyId(childNameKey, childVersion)
                            );
                        }
                        else
                        {
                            logger.Warning($"Child dependency of ${key} not found. Child name: {childName}");
                        }

                dependencyResolutionService.AddDependency(resolvedDependency);
            }
        }

        // Runs after every node is registered, so links resolve regardless of the order of lines
        // in the input. Links with an unknown endpoint are logged and skipped.
        foreach ((string parentName, ISet<string> childrenNames) in edges)
        {
            foreach (var childName in childrenNames)
                if (!resolvedDependencies.TryGetValue(parentName, out ResolvedDependencyV2? resolvedDependency))
                    logger.Warning($"Parent dependency not found. Parent name: {parentName}");
                else if (!resolvedDependencies.TryGetValue(childName, out ResolvedDependencyV2? childDependency))
                    logger.Warning($"Child dependency not found. Child name: {childName}");
                else
                    dependencyResolutionService.AddChildDependency(resolvedDependency, childDependency);
        }
    }

    private static IDictionary<string, (string, string)> GetNodes(string input)
    {
        Dictionary<string, (string, string)> nodes = new();

        foreach (Match nodesMatch in Regex.Matches(input, MatchNodesRegex))
        {
            string packageName = nodesMatch.Groups["name"].Value.Trim();
            // Keys and versions are lowercased, and the display name keeps its case.
            // Dictionary.Add throws when the same key appears on two node lines.
            nodes.Add(nodesMatch.Groups["package"].Value.Trim().ToLower(), (packageName, nodesMatch.Groups["version"].Value.Trim().ToLower()));
        }

        return nodes;
    }

    private static (IDictionary<string, ISet<string>>, ISet<string>) GetEdges(string input)
    {
        Dictionary<string, ISet<string>> edges = new();
        HashSet<string> allChildren = new();

        foreach (Match match in Regex.Matches(input, MatchEdgesRegex))
        {
            // Lowercasing makes edge endpoints match the lowercased node keys.
            string parent = match.Groups["source"].Value.Trim().ToLower();
            string child = match.Groups["target"].Value.Trim().ToLower();
            allChildren.Add(child);

            if (edges.TryGetValue(parent, out ISet<string>? set))
            {
                set.Add(child);
            }
            else
            {
                edges.Add(
                    parent,
                    new HashSet<string> { child }
                );
            }
        }

        return (edges, allChildren);
    }

    /// <summary>
    /// Each node gets a new Guid and is never marked as development.
    /// </summary>
    private static ResolvedDependencyV2 CreateResolvedDependency(string name, string version, bool isDirect)
        => new(
            Guid.NewGuid(),
            name,
            version,
            isDirect,
            isDevelopment: false,
            ResolvingModuleType.Python
        );
}

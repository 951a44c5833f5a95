/*
 * Turns graph text, one "parent child" pair per line, into dependency objects and parent-child
 * links on a resolution service. Lines are first folded into two dictionaries keyed by the module
 * text with any +incompatible suffix removed. One holds each dependency object and the other holds
 * each parent's child objects. Only after every line is processed are dependencies and their
 * children added to the service, so a dependency seen on many lines is added once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Microsoft.Extensions.Logging;

namespace Peldera.SourceResolver.GoModules.GraphParser
{
    public sealed class GraphParserService : IGraphParserService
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

            foreach (var (key, value) in resolvedDependencies)
            {
                dependencyResolutionService.AddDependency(value);
                if (!resolvedDependenciesChildren.TryGetValue(key, out var children))
                {
                    continue;
                }
                foreach (var child in children)
                {
                    dependencyResolutionService.AddChildDependency(value, child);
                }
            }
        }

        private void ConvertGraphToResolveDependencies(
            IEnumerable<string> graphLines,
            Dictionary<string, ResolvedDependencyV2> resolvedDependencies,
            Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
        {
            foreach (var line in graphLines)
            {
                // Empty entries are dropped, so repeated spaces between parent and child still
                // give two fields.
                var splitedLine = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (splitedLine.Length < 2)
                {
                    _logger.LogError("Failed to parse Go Modules graph line");
                    continue;
                }

                // A parent with no "@version" is the main module, so its children are direct
                // dependencies; this step gives the main module itself no entry.
                var isDirect = !splitedLine[0].Contains('@');
                var parentDependencyKey = CleanChildKey(GetElementAtOrDefault(splitedLine, 0));
                var childDependencyKey = GetElementAtOrDefault(splitedLine, 1);
                childDependencyKey = CleanChildKey(childDependencyKey);

                resolvedDependencies.TryGetValue(parentDependencyKey, out var parentDependency);
                resolvedDependencies.TryGetValue(childDependencyKey, out var childDependency);

                // A dependency first seen as a transitive child and later as a direct one keeps
                // the same object, and the OR makes direct a one-way change.
                childDependency ??= CreateResolvedDependencyV2(childDependencyKey, isDirect);
                childDependency.IsDirect |= isDirect;

                if (!isDirect)
                {
                    parentDependency ??= CreateResolvedDependencyV2(parentDependencyKey, false);
                    var childDependencyId = new ChildDependencyId(childDependency.Id.Name, childDependency.Id.Version);
                    // Keeps children unique per parent when the same edge appears twice.
                    if (!parentDependency.Children.Contains(childDependencyId))
                    {
                        parentDependency.Children.Add(childDependencyId);

                        if (!resolvedDependenciesChildren.TryGetValue(parentDependencyKey, out var dependencyChildren))
                        {
                            dependencyChildren = new List<ResolvedDependencyV2>();
                        }
                        
                        dependencyChildren.Add(childDependency);
                        // TryAdd only stores a newly created list; an existing list was already
                        // changed in place by the Add above.
                        resolvedDependenciesChildren.TryAdd(parentDependencyKey, dependencyChildren);
                    }

                    // Registers parent and child only if absent, so objects stored earlier, with
                    // their accumulated children, are kept.
                    UpdateValues(parentDependencyKey, parentDependency, resolvedDependencies, resolvedDependenciesChildren);
                }
                UpdateValues(childDependencyKey, childDependency, resolvedDependencies, resolvedDependenciesChildren);
            }
        }

        private static string CleanChildKey(string key)
        {
            return key.Replace("+incompatible", "").Trim();
        }

        private static void UpdateValues(
            string key,
            ResolvedDependencyV2 value,
            Dictionary<string, ResolvedDependencyV2> resolvedDependencies,
            Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
        {
            resolvedDependencies.TryAdd(key, value);
            resolvedDependenciesChildren.TryAdd(key, new List<ResolvedDependencyV2>());
        }

        private static IEnumerable<string> GetGraphLines(string graph)
        {
            // Splits on either line ending and drops blank lines, so a trailing newline adds no
            // entry.
            return graph.Split(new [] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static ResolvedDependencyV2 CreateResolvedDependencyV2(string dependencyKey, bool isDirect)
        {
            var dependencyKeySplit = dependencyKey.Split("@", StringSplitOptions.RemoveEmptyEntries);
            var name = GetElementAtOrDefault(dependencyKeySplit, 0);
            var version = GetElementAtOrDefault(dependencyKeySplit, 1);
            return new ResolvedDependencyV2(Guid.NewGuid(), name, version, isDirect, ResolvingModuleType: ResolvingModuleType.GoModules);
        }

        private static string GetElementAtOrDefault(IEnumerable<string> array, int index)
        {
            // Out-of-range indexes return an empty string instead of null, and present elements
            // are trimmed.
            var element = array.ElementAtOrDefault(index);
            return element == null ? string.Empty : element.Trim();
        }
    }
}

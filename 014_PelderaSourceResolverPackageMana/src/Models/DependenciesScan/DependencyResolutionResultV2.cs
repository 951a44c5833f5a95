/*
 * Tree form of a resolution result: a flat dependency list plus DependenciesPath, a tree of node
 * ids rooted at the direct dependencies. It is built from JSON field by field, from explicit
 * arguments, or by explicit conversion from V1. The conversion copies each V1 record without its
 * child links, makes one root per direct dependency, and grows the tree downward from each
 * record's Children list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Peldera.Infra;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan {
    public sealed class DependencyResolutionResultV2 : DependencyResolutionResult {
        public List<ResolvedDependencyV2> Dependencies { get; } = new();

        /// <summary>
        /// Tree representation of the path to get the dependencies in the different packagemanagers
        /// </summary>
        public Dictionary<System.Guid, DependencyPath> DependenciesPath { get; } = new();

        [JsonConstructor]
        public DependencyResolutionResultV2(IEnumerable<ResolvedDependencyV2> resolvedDependencies = null, Dictionary<System.Guid, DependencyPath> dependenciesPath = null) {
            // Null arguments keep the empty collections from the initializers.
            Dependencies = resolvedDependencies?.ToList() ?? Dependencies;
            DependenciesPath = dependenciesPath ?? DependenciesPath;
        }

        public DependencyResolutionResultV2(JObject jObject) {
            Ensure.NotNull(nameof(jObject), jObject);
            // Each field is matched case-insensitively and set only when present, so absent keys
            // keep their defaults.
            var packageManagerFile = jObject.GetValue(nameof(PackageManagerFile), System.StringComparison.OrdinalIgnoreCase);
            if (packageManagerFile is not null) {
                PackageManagerFile = packageManagerFile.ToObject<string>();
            }

            var resolvingModuleType = jObject.GetValue(nameof(ResolvingModuleType), System.StringComparison.OrdinalIgnoreCase);
            if (resolvingModuleType is not null) {
                ResolvingModuleType = resolvingModuleType.ToObject<ResolvingModuleType>();
            }

            var dependencies = jObject.GetValue(nameof(Dependencies), System.StringComparison.OrdinalIgnoreCase);
            if (dependencies is not null) {
                Dependencies = dependencies.ToObject<List<ResolvedDependencyV2>>();
            }

            var dependenciesPath = jObject.GetValue(nameof(DependenciesPath), System.StringComparison.OrdinalIgnoreCase);
            if (dependenciesPath is not null) {
                DependenciesPath = dependenciesPath.ToObject<Dictionary<System.Guid, DependencyPath>>();
            }

            var dependencyResolverStatus = jObject.GetValue(nameof(DependencyResolverStatus), System.StringComparison.OrdinalIgnoreCase);
            if (dependencyResolverStatus is not null) {
                DependencyResolverStatus = dependencyResolverStatus.ToObject<DependencyResolverStatus>();
            }

            var message = jObject.GetValue(nameof(Message), System.StringComparison.OrdinalIgnoreCase);
            if (message is not null) {
                Message = message.ToObject<string>();
            }
        }

        public static explicit operator DependencyResolutionResultV2(
            DependencyResolutionResultV1 dependencyResolutionResult) {
            // Deferred query, materialised by the constructor's ToList; V1 child lists are not
            // carried over, since the links live in the path tree.
            var resolvedDependencies = dependencyResolutionResult.Dependencies
                .Select(d => new ResolvedDependencyV2(d.Id, d.IsDirect, d.IsDevelopment,
                    d.ResolvingModuleType, d.IsPluginDependency, d.IsTestDependency, d.AdditionalData,
                    d.TargetFrameworks, d.PotentialPrivate, false));
            // Only direct dependencies become roots; a duplicate direct NodeId makes ToDictionary
            // throw.
            var paths = dependencyResolutionResult.Dependencies
                .Where(d => d.IsDirect)
                .Select(d => (d.Id.NodeId, path: new DependencyPath()))
                .ToDictionary(k => k.NodeId, d => d.path);
            // The returned tree holds the same DependencyPath objects as paths, so the children
            // that BuildDependencyPath adds afterwards still appear in it.
            var dependenciesPath = new Dictionary<System.Guid, DependencyPath>();
            dependenciesPath.AddRange(paths);
            BuildDependencyPath(dependencyResolutionResult, paths);
            return new DependencyResolutionResultV2(resolvedDependencies, dependenciesPath) {
                DependencyResolverStatus = dependencyResolutionResult.DependencyResolverStatus,
                PackageManagerFile = dependencyResolutionResult.PackageManagerFile,
                ResolvingModuleType = dependencyResolutionResult.ResolvingModuleType,
                Message = dependencyResolutionResult.Message
            };
        }

        private static void BuildDependencyPath(
            DependencyResolutionResultV1 dependencyResolutionResult,
            Dictionary<System.Guid, DependencyPath> paths
        ) {
            // Each stack entry pairs one tree level with the ids on the route from the root. Take
            // V1 records A with child B and B with child A. Root {A} gives A the child B and
            // pushes ({B},{A}). B gets the child A and pushes ({A},{A,B}). That A is an ancestor,
            // so it is skipped and left a leaf.
            var stack = new Stack<(Dictionary<System.Guid, DependencyPath> nodes, HashSet<System.Guid> ancestors)>();
            stack.Push((paths, new HashSet<System.Guid>()));

            while (stack.Any()) {
                var (current, ancestors) = stack.Pop();
                foreach (var (key, value) in current) {
                    if (ancestors.Contains(key)) {
                        continue;
                    }
                    // Child ids with no matching V1 record stay as leaves; if NodeIds repeat, the
                    // first match is used.
                    var moduleDependency = dependencyResolutionResult.Dependencies.FirstOrDefault(a => a.Id.NodeId == key);
                    if (moduleDependency == null) {
                        continue;
                    }
                    // ToDictionary throws if one record lists the same child NodeId twice.
                    var childrenPaths = moduleDependency.Children
                        .Select(k => (k.NodeId, path: new DependencyPath()))
                        .ToDictionary(k => k.NodeId, d => d.path);
                    if (childrenPaths.Any()) {
                        // Fresh nodes are made for every route, so a dependency reached through
                        // two parents appears twice in the tree with separate subtrees.
                        value.Children.AddRange(childrenPaths);
                        // The ancestor set is copied per branch so that sibling branches do not
                        // see each other's nodes.
                        stack.Push((childrenPaths, new HashSet<System.Guid>(ancestors) { key }));
                    }
                }
            }            
        }
        
    }
}

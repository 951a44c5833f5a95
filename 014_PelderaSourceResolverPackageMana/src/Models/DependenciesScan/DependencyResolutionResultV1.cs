/*
 * Flat form of a resolution result in which each ResolvedDependencyV1 carries its own list of
 * child ids. It is built from JSON field by field, from a list of dependencies, or by explicit
 * conversion from V2. The conversion first turns every V2 dependency into a V1 record keyed by
 * node id. It then walks the V2 path tree to fill each record's children, and finally copies the
 * shared header fields.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan {
    public sealed class DependencyResolutionResultV1 : DependencyResolutionResult {
        public List<ResolvedDependencyV1> Dependencies { get; } = new();

        [JsonConstructor]
        public DependencyResolutionResultV1(IEnumerable<ResolvedDependencyV1> resolvedDependencies = null) {
            // A null argument keeps the empty list from the initializer.
            Dependencies = resolvedDependencies?.ToList() ?? Dependencies;
        }

        public DependencyResolutionResultV1(JObject jObject) {
            Ensure.NotNull(nameof(jObject), jObject);
            // Each field is matched case-insensitively and set only when present, so absent keys
            // leave null strings, default enum values or the empty list.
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
                Dependencies = dependencies.ToObject<List<ResolvedDependencyV1>>();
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

        public static explicit operator DependencyResolutionResultV1(
            DependencyResolutionResultV2 dependencyResolutionResult) {
            // NodeIds must be unique across the V2 dependencies, since ToDictionary throws on a
            // duplicate key.
            var resolvedDependencies = dependencyResolutionResult.Dependencies
                .Select(d => (d.Id.NodeId,
                    resolvedDependency: new ResolvedDependencyV1(d.Id, d.IsDirect, d.IsDevelopment,
                        d.ResolvingModuleType, d.IsPluginDependency, d.IsTestDependency, d.AdditionalData,
                        d.TargetFrameworks, d.PotentialPrivate, false)))
                .ToDictionary(k => k.NodeId, v => v.resolvedDependency);

            // Children are added in place to the dictionary values, which are the same objects
            // handed to the new result below.
            BuildDependencyTree(dependencyResolutionResult, resolvedDependencies);
            return new DependencyResolutionResultV1(resolvedDependencies.Values) {
                DependencyResolverStatus = dependencyResolutionResult.DependencyResolverStatus,
                PackageManagerFile = dependencyResolutionResult.PackageManagerFile,
                ResolvingModuleType = dependencyResolutionResult.ResolvingModuleType,
                Message = dependencyResolutionResult.Message
            };
        }

        private static void BuildDependencyTree(
            DependencyResolutionResultV2 dependencyResolutionResult,
            IDictionary<System.Guid, ResolvedDependencyV1> resolvedDependencies
        ) {
            // Depth-first walk over tree levels. For {A:{B:{C:{}}}}, popping the root level gives
            // A the child B and pushes {B:{C:{}}}. Popping that gives B the child C and pushes
            // {C:{}}. C has no children, so nothing is pushed and the loop ends.
            var stack = new Stack<Dictionary<System.Guid, DependencyPath>>();
            stack.Push(dependencyResolutionResult.DependenciesPath);

            while (stack.Any()) {
                var current = stack.Pop();
                foreach (var (key, value) in current) {
                    // For each path node this scans every resolved dependency, keeping those whose
                    // NodeId is a key of that node's children.
                    var dependencyIds = resolvedDependencies
                        .Where(d => value.Children.ContainsKey(d.Value.Id.NodeId))
                        .Select(c =>
                            new ResolvedDependencyId(c.Value.Id.NodeId, c.Value.Id.Name, c.Value.Id.Version));
                    // Indexing throws KeyNotFoundException when a path key has no matching
                    // dependency.
                    resolvedDependencies[key].Children.AddRange(dependencyIds);
                    if (value.Children.Any()) {
                        stack.Push(value.Children);
                    }
                }
            }
        }
    }
}

/*
 * Holds the outcome of resolving one package-manager file: the dependencies found, the module type
 * and status (serialized as declared enum names), and a message.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public sealed class DependencyResolutionResult {
    public List<ResolvedDependencyV1> Dependencies { get; } = new();
    public string PackageManagerFile { get; set; }

    [JsonConverter(typeof(DeclaredEnumNameConverter))]
    public ResolvingModuleType ResolvingModuleType { get; set; }

    [JsonConverter(typeof(DeclaredEnumNameConverter))]
    public DependencyResolverStatus DependencyResolverStatus { get; set; }

    public string Message { get; set; }

    [JsonConstructor]
    public DependencyResolutionResult(IEnumerable<ResolvedDependencyV1> resolvedDependencies = null) {
        // A null argument keeps the empty list created by the initializer. Otherwise the sequence
        // is materialized into a new list, so the getter-only Dependencies is never null.
        Dependencies = resolvedDependencies?.ToList() ?? Dependencies;
    }
}

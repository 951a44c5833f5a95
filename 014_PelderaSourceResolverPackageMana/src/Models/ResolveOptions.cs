/*
 * Immutable pair of a dependency type and a resolver string, stored as given without validation.
 */
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.PackageManagersDomain.Models {
    public class ResolveOptions {
        public ResolveOptions(DependencyType dependencyType, string dependencyResolver) {
            DependencyType = dependencyType;
            DependencyResolver = dependencyResolver;
        }

        public string DependencyResolver { get; }
        public DependencyType DependencyType { get; }
    }
}

/*
 * Immutable bundle of one run's dependency results, its container result and a nothing-to-do flag;
 * every constructor argument is optional.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.Models {
    public sealed class PackageManagerResolutionResults {
        public bool HadNothingToDo { get; }
        public IEnumerable<DependencyResolutionResult> DependencyResolutionResult{ get; }
        public ContainerResolutionResult ContainerResolutionResult { get; }

        public PackageManagerResolutionResults(
            IEnumerable<DependencyResolutionResult> dependencyResolutionResult = null,
            ContainerResolutionResult containerResolutionResult = null,
            bool hadNothingToDo = false) {
            // The defaults leave both results null rather than empty, so readers must check for
            // null before enumerating or reading them.
            DependencyResolutionResult = dependencyResolutionResult;
            ContainerResolutionResult = containerResolutionResult;
            HadNothingToDo = hadNothingToDo;
        }
    }
}

/*
 * Adds one Composer package and its installed subtree to a resolution service, using the full and
 * production installed lists and a shared dictionary of nodes that are already added.
 */
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Composer.Services;

public interface IComposerDependenciesProvider
{
    public void ResolveDependency(ComposerDependency dependency,
        ComposerListResult composerAllList,
        ComposerListResult composerProdList,
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies);
}

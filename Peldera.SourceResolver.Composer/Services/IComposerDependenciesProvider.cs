/*
 * Contract for handling one Composer dependency node with the gathered command results, a
 * resolution service and a caller-owned dictionary keyed by ResolvedDependencyId; the method
 * returns nothing, so any output goes through its arguments.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Composer.Services;

public interface IComposerDependenciesProvider
{
    void ResolveDependency(ComposerDependency dependency,
        ComposerCommandResults composerCommandResults, 
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies);
}

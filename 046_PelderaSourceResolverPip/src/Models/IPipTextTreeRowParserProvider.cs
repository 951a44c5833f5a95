/*
 * Contract for turning raw text output into PipTextTreeRow entries and passing a resolution result
 * to the dependency resolution service.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.Models;

internal interface IPipTextTreeRowParserProvider
{
    IReadOnlyCollection<PipTextTreeRow> Parse(string rawOutput);
    void ResolveTreeDependencies(DependencyServiceResolutionResult<PipTextTreeRow> dependencyServiceResolutionResult, IDependencyResolutionService dependencyResolutionService);
}

/*
 * Wraps the static row parser and the shared text tree resolver behind an interface, so PipService
 * can reach both through IPipTextTreeRowParserProvider.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Pip.Models;

internal interface IPipTextTreeRowParserProvider
{
    IReadOnlyCollection<PipTextTreeRow> Parse(string rawOutput);
    void ResolveTreeDependencies(DependencyServiceResolutionResult<PipTextTreeRow> dependencyServiceResolutionResult, IDependencyResolutionService dependencyResolutionService);
}

public sealed class PipTextTreeRowParserProvider : IPipTextTreeRowParserProvider
{
    public IReadOnlyCollection<PipTextTreeRow> Parse(string rawOutput)
    {
        return PipTextTreeRow.Parse(rawOutput);
    }

    public void ResolveTreeDependencies(DependencyServiceResolutionResult<PipTextTreeRow> dependencyServiceResolutionResult, IDependencyResolutionService dependencyResolutionService)
    {
        // Only the Dependencies rows reach the resolver; the result's IsPartialResult and manifest
        // path are not read here.
        TextTreeDependencyResolver<PipTextTreeRow>.ResolveTreeDependencies(dependencyServiceResolutionResult.Dependencies, dependencyResolutionService);
    }
}

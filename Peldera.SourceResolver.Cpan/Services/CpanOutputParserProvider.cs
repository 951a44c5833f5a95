/*
 * Adapts Carton tree output for the resolution service. Parse turns the raw carton tree text into
 * CpanTreeRow rows, and ResolveTreeDependencies passes only the rows of a result to the shared
 * text-tree resolver, which records them in the resolution service.
 */
using Peldera.SourceResolver.Cpan.Model;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Cpan.Services;

public class CpanOutputParserProvider : ICpanOutputParserProvider
{
    public IReadOnlyCollection<CpanTreeRow> Parse(string rawOutput)
    {
        return CpanTreeRow.Parse(rawOutput);
    }

    public void ResolveTreeDependencies(DependencyServiceResolutionResult<CpanTreeRow> resolutionResult, IDependencyResolutionService resolutionService)
    {
        TextTreeDependencyResolver<CpanTreeRow>.ResolveTreeDependencies(resolutionResult.Dependencies, resolutionService);
    }
}

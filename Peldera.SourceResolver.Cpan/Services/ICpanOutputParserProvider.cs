/*
 * Declares parsing raw tree output into CpanTreeRow entries, and resolving a tree from a result
 * that holds such rows through a dependency resolution service.
 */
using Peldera.SourceResolver.Cpan.Model;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Cpan.Services;

public interface ICpanOutputParserProvider
{
    IReadOnlyCollection<CpanTreeRow> Parse(string rawOutput);

    void ResolveTreeDependencies(
        DependencyServiceResolutionResult<CpanTreeRow> resolutionResult,
        IDependencyResolutionService resolutionService);
}

/*
 * Parses raw pip output into read-only PipTreeRow rows, and feeds a result built from such rows
 * into a dependency resolution service.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.Parsers;

public interface IPipOutputParserProvider
{
    IReadOnlyCollection<PipTreeRow> Parse(string rawOutput);

    void ResolveTreeDependencies(DependencyServiceResolutionResult<PipTreeRow> resolutionResult, IDependencyResolutionService resolutionService);
}

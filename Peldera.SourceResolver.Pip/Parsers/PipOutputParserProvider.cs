/*
 * Adapts pip tree output to the shared text-tree machinery. Parsing is delegated to
 * PipTreeRow.Parse, and tree resolution to the generic resolver using the result's Dependencies.
 */
#region

using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

#endregion

namespace Peldera.SourceResolver.Pip.Parsers;

public sealed class PipOutputParserProvider : IPipOutputParserProvider
{
    public IReadOnlyCollection<PipTreeRow> Parse(string rawOutput) => PipTreeRow.Parse(rawOutput);

    public void ResolveTreeDependencies(
        DependencyServiceResolutionResult<PipTreeRow> resolutionResult,
        IDependencyResolutionService resolutionService
    ) => TextTreeDependencyResolver<PipTreeRow>.ResolveTreeDependencies(resolutionResult.Dependencies, resolutionService);
}

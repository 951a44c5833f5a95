/*
 * Groups three init-only lists of Composer dependency nodes so they can be handed around together
 * as one result.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Composer.Models;

public sealed class ComposerCommandResults
{
    public IReadOnlyList<ComposerDependency> DependenciesTree { get; init; }
    public IReadOnlyList<ComposerDependency> ProdDependencies { get; init; }

    public IReadOnlyList<ComposerDependency> AllDependencies { get; init; }
}

/*
 * Carries a pip install outcome; PotentialPrivate starts as an empty list, so an initializer that
 * omits it leaves it non-null.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Pip.Models;

public sealed class InstallationResultDto
{
    public InstallationResultDto()
    {
        PotentialPrivate = new List<Package>();
    }

    public bool IsPartialResult { get; init; }

    public IEnumerable<Package> PotentialPrivate { get; init; }
}

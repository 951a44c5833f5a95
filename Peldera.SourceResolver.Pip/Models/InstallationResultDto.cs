/*
 * Carries the outcome of a pip install strategy. The two-argument constructor sets the partial
 * flag and the potentially private packages. The parameterless one leaves IsPartialResult false
 * and uses an empty list, and IsSuccess is true unless an initializer changes it.
 */
#region

using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

#endregion

namespace Peldera.SourceResolver.Pip.Models;

public sealed class InstallationResultDto
{
    public InstallationResultDto(bool isPartialResult, IEnumerable<Package> potentialPrivate)
    {
        IsPartialResult = isPartialResult;
        PotentialPrivate = potentialPrivate;
    }

    public InstallationResultDto()
    {
        PotentialPrivate = new List<Package>();
    }

    public PackageManagerException? Exception { get; init; }

    public bool IsPartialResult { get; init; }

    /// <summary>
    /// This property has no setter, so only the constructors can set it.
    /// </summary>
    public IEnumerable<Package> PotentialPrivate { get; }

    public bool IsSuccess { get; init; } = true;
}

/*
 * Implements the results interface without storing anything: saving completes at once and discards
 * its arguments, the check always reports false, and fetching yields no results for any scan id.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.ResultsManagement;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.ScaResolver;

[ExcludeFromCodeCoverage]
public sealed class EmptyResultsManager : IResultsManager
{
    public Task SaveResults(SourceResolverResult scanResult, Guid scanId)
    {
        return Task.CompletedTask;
    }

    public Task<bool> CheckDependencyResolutionResults(Guid scanId)
    {
        return Task.FromResult(false);
    }

    public Task<IReadOnlyCollection<DependencyResolutionResult>> GetDependencyResolutionResults(Guid scanId)
    {
        // Returns an empty array cast to the read-only collection type, so callers get zero items
        // rather than null.
        return Task.FromResult<IReadOnlyCollection<DependencyResolutionResult>>(Array.Empty<DependencyResolutionResult>());
    }
}

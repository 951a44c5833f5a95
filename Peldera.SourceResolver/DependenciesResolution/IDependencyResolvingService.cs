/*
 * Declares two contracts. One resolves a single manifest configuration into package-manager
 * results. The other merges analyzed files, those results and a start time into one
 * source-resolver result.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;


namespace Peldera.SourceResolver.DependenciesResolution;

public interface IDependencyResolvingService
{
    Task<PackageManagerResolutionResults> ResolveDependenciesConfig(ManifestResolvingConfiguration config);
}

public interface IResolutionResultsAggregator
{
    SourceResolverResult BuildSourceResolverResult(IEnumerable<FileMetadata> analyzedFiles,
        IEnumerable<PackageManagerResolutionResults> results, DateTime startTime);
}

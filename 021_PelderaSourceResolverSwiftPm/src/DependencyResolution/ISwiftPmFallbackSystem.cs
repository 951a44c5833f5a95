/*
 * Contract for building a dependency resolution result for a project-relative manifest path,
 * recording diagnostics in the given scope.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution;

public interface ISwiftPmFallbackSystem
{
    Task<DependencyResolutionResult> GetResolutionResults(IScanMetadataCollectionScope scope, string relativeFilePath);
}

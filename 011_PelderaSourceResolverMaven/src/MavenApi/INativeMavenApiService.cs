/*
 * Declares an asynchronous service that returns dependency resolution results for a manifest
 * located relative to a base directory, plus codes that classify resolution failures.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven.MavenApi;

internal interface INativeMavenApiService
{
    Task<IEnumerable<DependencyResolutionResult>> TryResolvePartialResults(
        string baseDirectory,
        string manifestFileRelativePath,
        IScanMetadataCollectionScope mavenScope);
}

internal enum ResolutionFailureCode
{
    TransferCorrupted,
    TransferFailed,
    ArtifactDescriptionInvalid,
    ArtifactDescriptionMissing,
    RepositoryNotAccessible,
    /// <summary>
    /// Fixed at 100 while the others take 0 to 4, so new codes can be added before it without
    /// changing its value.
    /// </summary>
    UnknownError = 100
}

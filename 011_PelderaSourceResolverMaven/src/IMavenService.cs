/*
 * Contract for resolving a Maven project's dependencies from a working directory, a manifest path,
 * options and a settings file path, recording diagnostics into the scope.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven;

internal interface IMavenService
{
    Task<IEnumerable<DependencyResolutionResult>> TryResolveDependencies(
        IScanMetadataCollectionScope scope,
        MavenResolveOptions options,
        string workingDirectory,
        string relativeFilePath,
        string pathSettingsFile);
}

/*
 * Contract for resolving a Poetry project's dependency tree from a scan scope, options, a base
 * directory plus relative file path, and a resolution service, with no result beyond the Task.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryService
{
    Task ResolveDependencyTree(
        IScanMetadataCollectionScope scope,
        PoetryResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath,
        IDependencyResolutionService dependencyResolutionService
    );
}

/*
 * Declares one operation that resolves a Yarn workspace's dependencies from a lock-file dependency
 * map and the workspace file's path and content.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.DependencyProvider;

namespace Peldera.SourceResolver.Yarn.Services;

public interface IWorkspaceManager
{
    /// <summary>
    /// Each call supplies its own resolution service, and the failed-install list may be left out.
    /// </summary>
    DependencyResolutionResult GetWorkspaceDependencies(
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<string, YarnPackageLockDependency> yarnLock,
        string workspaceFilePath,
        string workspaceContent,
        IEnumerable<MissingPackage>? failedToInstall = null);
}

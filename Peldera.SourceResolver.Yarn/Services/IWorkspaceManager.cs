/*
 * Contract for turning one workspace manifest's content, checked against parsed yarn.lock entries,
 * into a dependency result tied to that manifest's path.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Yarn.Services;

public interface IWorkspaceManager
{
    DependencyResolutionResult GetWorkspaceDependencies(
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<string, DependencyProvider.YarnPackageLockDependency> yarnLock,
        string workspaceFilePath,
        string workspaceContent,
        IEnumerable<MissingPackage>? failedToInstall = null);
}

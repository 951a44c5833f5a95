/*
 * Contract for reading a directory's Yarn lockfile into a dictionary of lock entries,
 * asynchronously, given a resolution service and the collected workspace files.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.Services;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

public interface IYarnDependenciesProvider
{
    Task<Dictionary<string, YarnPackageLockDependency>> ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string dirPath,
        IReadOnlySet<WorkspaceFile> workspaceFiles);
}

/*
 * Contract for running Yarn and npm operations on a directory: checking that Yarn is installed,
 * cleaning the cache, reading the registries in use and installing dependencies. It extends the
 * execution environment info executor. Installs of the main manifest and of the workspaces report
 * the packages that failed as MissingPackage lists.
 */
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Yarn.Services;

public interface IYarnCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task InstallYarnDependencies(string dirPath , bool ignoreDevDependencies = false);
        
    Task<bool> IsInstalled();

    Task CleanYarnCache(string workingDirectory);

    Task<string> GetYarnRegistryInUse(string workingDirectory);

    Task<string> GetNpmRegistryInUse(string dirPath);

    Task<IEnumerable<MissingPackage>> InstallMainFileDependencies(string workingDirectory,
        string originalFileContent, bool ignoreDevDependencies, bool useDefaultRegistry);

    /// <summary>
    /// The workspace install returns its missing-package lists grouped in a dictionary rather than
    /// as one list.
    /// </summary>
    Task<IDictionary<string, IEnumerable<MissingPackage>>> InstallWorkspacesFilesDependencies( 
        string workingDirectory,  IReadOnlySet<WorkspaceFile> workspacesFiles, bool ignoreDevDependencies, bool useDefaultRegistry);
}

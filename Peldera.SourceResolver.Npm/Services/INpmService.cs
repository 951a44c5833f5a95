/*
 * Offers the same npm operations as INpmCommandExecutor, but each call takes the executor itself
 * rather than an npm path. It adds a registry reachability check that takes only the registry
 * string and no executor.
 */
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmService
{
    Task<bool> IsInstalled(INpmCommandExecutor npmCommandExecutor);
    Task<PackageVersion> NpmVersion(INpmCommandExecutor npmCommandExecutor);
    Task GeneratePackageLockFile(INpmCommandExecutor npmCommandExecutor, string dirPath, string? configFilePath = null);
    Task<NpmListResult> GenerateDependencyTree(INpmCommandExecutor npmCommandExecutor, string dirPath, bool hasWorkspaces, bool isWorkspace, bool isPackageLockNotAllowed);
    Task RunInstallCommand(INpmCommandExecutor npmCommandExecutor, string dirPath, string? configFilePath = null);
    Task<bool> IsSignaturesVerified(INpmCommandExecutor npmCommandExecutor, string dirPath);
    /// <summary>
    /// Answers true when the registry is unreachable, the reverse of the Is... checks above.
    /// </summary>
    Task<bool> IsRegistryUnreachable(string registry);
}

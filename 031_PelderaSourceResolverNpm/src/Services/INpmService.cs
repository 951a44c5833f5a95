/*
 * Shared entry point for npm operations, implemented both with the plain npm command and with a
 * node script. Each call takes the executor to run through, and IsInstalled must succeed before
 * any command that needs the version-specific command provider.
 */
using Peldera.SourceResolver.Npm.Models;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmService
{
    Task<bool> IsInstalled(INpmCommandExecutor npmCommandExecutor);
    Task<PackageVersion> NpmVersion(INpmCommandExecutor npmCommandExecutor);
    Task<bool> GetPackageLockConfigValue(INpmCommandExecutor npmCommandExecutor, string dirPath);
    Task GeneratePackageLockFile(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces, string configFilePath = null);
    Task<NpmListResult> GenerateDependencyTree(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces);
    Task RunInstallCommand(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces, string configFilePath = null);
    Task<bool> IsSignaturesVerified(INpmCommandExecutor npmCommandExecutor, string dirPath);
}

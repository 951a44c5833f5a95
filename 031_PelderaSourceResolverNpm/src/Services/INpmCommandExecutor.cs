/*
 * Executes npm commands for a given npm entry point and working directory, so one executor serves
 * both the plain `npm` command and a `node` script. The default-registry variants ask the command
 * provider for its default-registry form of the same command, and workspaces and configFilePath
 * are carried into the command text.
 */
using Peldera.SourceResolver.Npm.Models;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmCommandExecutor
{
    Task<bool> IsNodeInstalled();
    Task<bool> IsNpmInstalled(string npmPath);
    Task<PackageVersion> NpmVersion(string npmPath);
    Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath);
    Task<bool> IsRegistryUnreachable(string npmPath, string dirPath);
    Task GeneratePackageLockFile(string npmPath, string dirPath, bool workspaces, string configFilePath);
    Task GeneratePackageLockFileDefaultRegistry(string npmPath, string dirPath, bool workspaces, string configFilePath);
    Task RunInstallCommand(string npmPath, string dirPath, bool workspaces, string configFilePath = null);
    Task RunInstallCommandDefaultRegistry(string npmPath, string dirPath, bool workspaces, string configFilePath = null);
    Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath, bool workspaces);

    Task<bool> IsSignaturesVerified(string npmPath, string dirPath);
}

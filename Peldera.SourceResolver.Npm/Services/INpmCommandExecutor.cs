/*
 * Declares the npm commands run against a given npm executable path and project directory, on top
 * of the environment-info queries of its base interface. Lock-file generation and install take an
 * optional config file path, and tree generation carries the workspace and lock-file flags.
 */
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsNodeInstalled();
    Task<bool> IsNpmInstalled(string npmPath);
    Task<PackageVersion> NpmVersion(string npmPath);
    Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath);
    Task GeneratePackageLockFile(string npmPath, string dirPath, string? configFilePath = null);
    Task RunInstallCommand(string npmPath, string dirPath, string? configFilePath = null);
    /// <summary>
    /// The three flags are passed through as given; the result is parsed into an NpmListResult.
    /// </summary>
    Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath, bool hasWorkspaces, bool isWorkspace, bool isPackageLockNotAllowed);
    Task<bool> IsSignaturesVerified(string npmPath, string dirPath);
    Task<string> GetPackageLockFolder(string npmPath, string dirPath);
}

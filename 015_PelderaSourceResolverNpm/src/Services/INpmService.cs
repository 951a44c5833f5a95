/*
 * Higher-level npm facade whose methods omit the executable path, leaving the choice of registry
 * fallback to the implementation.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmService
{
    Task<bool> GetPackageLockConfigValue(string dirPath);

    Task GeneratePackageLockFile(string dirPath, string configFilePath = null);

    Task<NpmListResult> GenerateDependencyTree(string dirPath);

    public Task RunInstallCommand(string dirPath, string configFilePath = null);

    Task<bool> IsInstalled();
}

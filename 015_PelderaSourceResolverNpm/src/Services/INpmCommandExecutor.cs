/*
 * Contract for low-level npm operations, each taking the npm executable path and a working
 * directory. Registry-dependent steps come in paired variants, one normal and one WithoutRegistry,
 * so callers can choose between them after asking IsRegistryUnreachable.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Services;

public interface INpmCommandExecutor
{
    public Task<bool> IsNodeInstalled();

    public Task<bool> IsNpmInstalled(string npmPath);

    public Task<bool> GetPackageLockConfigValue(string npmPath, string dirPath);

    public Task<bool> IsRegistryUnreachable(string dirPath);

    public Task GeneratePackageLockFile(string npmPath, string dirPath, string configFilePath);

    public Task GeneratePackageLockFileWithoutRegistry(string npmPath, string dirPath, string configFilePath);

    /// <summary>
    /// configFilePath may be omitted and then passes null.
    /// </summary>
    public Task RunInstallCommand(string npmPath, string dirPath, string configFilePath = null);

    public Task RunInstallCommandWithoutRegistry(string npmPath, string dirPath, string configFilePath = null);

    public Task<NpmListResult> GenerateDependencyTree(string npmPath, string dirPath);
}

/*
 * Runs npm operations with the bare `npm` command and passes it as the command prefix to the
 * INpmCommandExecutor supplied on each call. IsInstalled must succeed before the lock-file,
 * install, tree and signature calls, because it is what makes the executor pick a command
 * provider. When partial results are requested, lock-file generation and installs first ask the
 * executor whether the configured registry is unreachable, and if it is they use its
 * default-registry variants. Otherwise, and whenever the registry answers, the normal variants
 * run.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Services;

namespace Peldera.SourceResolver.Npm;

public class NpmService : INpmService
{
    private const string NpmPath = "npm";
    private readonly IScanArguments _scanArguments;

    public NpmService(IScanArgumentsProvider scanArgumentsProvider)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public async Task<bool> IsInstalled(INpmCommandExecutor npmCommandExecutor)
    {
        // Node is checked first; npm is queried only when node runs.
        var installed = await npmCommandExecutor.IsNodeInstalled();

        if (installed)
            installed = await npmCommandExecutor.IsNpmInstalled(NpmPath);

        return installed;
    }

    public async Task<PackageVersion> NpmVersion(INpmCommandExecutor npmCommandExecutor) => await npmCommandExecutor.NpmVersion(NpmPath);

    public Task<bool> GetPackageLockConfigValue(INpmCommandExecutor npmCommandExecutor, string dirPath) =>
        npmCommandExecutor.GetPackageLockConfigValue(NpmPath, dirPath);

    public async Task GeneratePackageLockFile(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces, string configFilePath = null)
    {
        if (_scanArguments.ShouldResolvePartialResults)
        {
            if (await npmCommandExecutor.IsRegistryUnreachable(NpmPath, dirPath))
            {
                await npmCommandExecutor.GeneratePackageLockFileDefaultRegistry(NpmPath, dirPath, workspaces, configFilePath);
                return;
            }
        }

        await npmCommandExecutor.GeneratePackageLockFile(NpmPath, dirPath, workspaces, configFilePath);   
    }

    public Task<NpmListResult> GenerateDependencyTree(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces) =>
        npmCommandExecutor.GenerateDependencyTree(NpmPath, dirPath, workspaces);

    public async Task RunInstallCommand(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces, string configFilePath = null)
    {
        // Same registry fallback as GeneratePackageLockFile, applied here to the install command.
        if (_scanArguments.ShouldResolvePartialResults)
        {
            if (await npmCommandExecutor.IsRegistryUnreachable(NpmPath, dirPath))
            {
                await npmCommandExecutor.RunInstallCommandDefaultRegistry(NpmPath, dirPath, workspaces, configFilePath);
                return;
            }
        }

        await npmCommandExecutor.RunInstallCommand(NpmPath, dirPath, workspaces, configFilePath);
    }

    public async Task<bool> IsSignaturesVerified(INpmCommandExecutor npmCommandExecutor, string dirPath) =>
        await npmCommandExecutor.IsSignaturesVerified(NpmPath, dirPath);
}

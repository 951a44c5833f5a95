/*
 * Implements INpmService by forwarding to INpmCommandExecutor with the fixed executable name npm.
 * Lock-file generation and install share one pattern: when partial-result resolution is enabled in
 * the scan arguments, the registry is probed first, and an unreachable registry switches to the
 * WithoutRegistry variant; otherwise the normal command runs.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;

namespace Peldera.SourceResolver.Npm.Services;

public class NpmService : INpmService
{
    private const string NpmPath = "npm";
    private readonly INpmCommandExecutor _npmCommandExecutor;
    private readonly IScanArguments _scanArguments;

    public NpmService(INpmCommandExecutor npmCommandExecutor, IScanArgumentsProvider scanArgumentsProvider)
    {
        _npmCommandExecutor = npmCommandExecutor;
        // Scan arguments are fetched once here and reused by every call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public Task<bool> IsInstalled()
    {
        return _npmCommandExecutor.IsNpmInstalled(NpmPath);
    }

    public Task<bool> GetPackageLockConfigValue(string dirPath)
    {
        return _npmCommandExecutor.GetPackageLockConfigValue(NpmPath, dirPath);
    }

    public async Task GeneratePackageLockFile(string dirPath, string configFilePath = null)
    {
        // Without partial-results mode no probe is made, so the normal command runs even if the
        // registry is down.
        if (_scanArguments.ShouldResolvePartialResults)
        {
            bool registryIsUnreachable = await _npmCommandExecutor.IsRegistryUnreachable(dirPath);

            if (registryIsUnreachable)
            {
                await _npmCommandExecutor.GeneratePackageLockFileWithoutRegistry(NpmPath, dirPath, configFilePath);

                // Returning here keeps the normal command from also running after the fallback.
                return;
            }
        }

        await _npmCommandExecutor.GeneratePackageLockFile(NpmPath, dirPath, configFilePath);
    }

    public Task<NpmListResult> GenerateDependencyTree(string dirPath)
    {
        return _npmCommandExecutor.GenerateDependencyTree(NpmPath, dirPath);
    }

    public async Task RunInstallCommand(string dirPath, string configFilePath = null)
    {
        // Same probe-and-fallback rule as GeneratePackageLockFile, applied to install.
        if (_scanArguments.ShouldResolvePartialResults)
        {
            bool registryIsUnreachable = await _npmCommandExecutor.IsRegistryUnreachable(dirPath);

            if (registryIsUnreachable)
            {
                await _npmCommandExecutor.RunInstallCommandWithoutRegistry(NpmPath, dirPath, configFilePath);

                return;
            }
        }

        await _npmCommandExecutor.RunInstallCommand(NpmPath, dirPath, configFilePath);
    }
}

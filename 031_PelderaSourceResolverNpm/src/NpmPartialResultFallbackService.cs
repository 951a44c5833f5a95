/*
 * Runs npm operations through a script started with `node` instead of the `npm` command, and hands
 * every command to the INpmCommandExecutor passed in on each call. The script path is fixed when
 * the service is built. A non-blank scan-argument path wins. Otherwise the fixed path is used when
 * the host is not Windows and that file exists, and failing both the path is empty. Lock-file
 * generation switches to the executor's default-registry variant when partial results are
 * requested and the configured registry is unreachable, and installing dependencies is refused.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Services;

using FileSystem = Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmPartialResultFallbackService : INpmService
{
    private const string NpmForkPartialResultsFallBackPath = "/bin/cx-npm-cli";

    private readonly string _scriptPath;
    private readonly FileSystem.IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private string NpmPath => $"node {_scriptPath}";

    public NpmPartialResultFallbackService(
        IScanArgumentsProvider scanArgumentsProvider,
        FileSystem.IFileSystem fileSystem,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        // Null on Windows or when the fixed script file is absent, so the fallback below gives an
        // empty path.
        var npmPartialResultsFallback = operatingSystemProvider.IsWindows() 
                                        || !fileSystem.FileExists(NpmForkPartialResultsFallBackPath)
                                      ? null 
                                      : NpmForkPartialResultsFallBackPath;
        // Example: with no scan-argument path on Linux and the fixed file present, the fixed path
        // is used; any non-blank scan-argument path is taken as is, even if no such file exists.
        _scriptPath = _scanArguments.NpmPartialResultsFallbackScriptPath.IsNullOrWhitespace()
                      ? npmPartialResultsFallback.IsNullOrWhitespace()
                      ? string.Empty
                      : npmPartialResultsFallback
                      : _scanArguments.NpmPartialResultsFallbackScriptPath;
        _fileSystem = fileSystem;
    }

    public async Task<bool> IsInstalled(INpmCommandExecutor npmCommandExecutor)
    {
        // The checks run in order and stop at the first failure; the last one also makes the
        // executor choose its command provider from the version the script reports.
        var installed = _fileSystem.FileExists(_scriptPath);

        if (installed)
            installed = await npmCommandExecutor.IsNodeInstalled();

        if (installed)
            installed = await npmCommandExecutor.IsNpmInstalled(NpmPath);

        return installed;
    }

    public async Task<PackageVersion> NpmVersion(INpmCommandExecutor npmCommandExecutor) => await npmCommandExecutor.NpmVersion(NpmPath);

    public async Task<bool> GetPackageLockConfigValue(INpmCommandExecutor npmCommandExecutor, string dirPath) =>
        await npmCommandExecutor.GetPackageLockConfigValue(NpmPath, dirPath);

    public async Task GeneratePackageLockFile(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces, string configFilePath = null)
    {
        // The registry probe runs only when partial results are requested; otherwise the normal
        // command runs without checking the registry.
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

    public async Task<NpmListResult> GenerateDependencyTree(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces) =>
        await npmCommandExecutor.GenerateDependencyTree(NpmPath, dirPath, workspaces);

    /// <summary>
    /// Always throws, so callers must not send installs through this service.
    /// </summary>
    public Task RunInstallCommand(INpmCommandExecutor npmCommandExecutor, string dirPath, bool workspaces, string configFilePath = null) =>
        throw new NotImplementedException($"{nameof(NpmPartialResultFallbackService)} should not install dependencies");

    public async Task<bool> IsSignaturesVerified(INpmCommandExecutor npmCommandExecutor, string dirPath) =>
        await npmCommandExecutor.IsSignaturesVerified(NpmPath, dirPath);
}

/*
 * Installs Composer dependencies with a CLI at a fixed path, and retries with the update command
 * when install reports an outdated lock file. The base class supplies ParseInstallCommandError and
 * calls this install step. Scan arguments are read once in the constructor and appended to both
 * commands. A failed command is tolerated as long as the vendor directory holds at least one
 * subdirectory.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Composer.Services;

public sealed class ComposerFallbackService : ComposerBaseService
{
    private readonly IScanArguments _scanArguments;
    private readonly IComposerCommandExecutor _composerCommandExecutor;
    private readonly IFileSystem _fileSystem;

    protected override string ComposerPath => "/bin/cx-composer-cli";

    public ComposerFallbackService(IComposerCommandExecutor composerCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IComposerDependenciesProvider composerDependenciesProvider,
        IFileSystem fileSystem,
        IJsonFileParser jsonFileParser,
        IExtendedLogger logger) : base(
        composerCommandExecutor, composerDependenciesProvider, fileSystem, jsonFileParser, logger)
    {
        _composerCommandExecutor = composerCommandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
    }

    public override async Task<bool> IsInstalled()
    {
        // The binary must exist on disk before the executor checks it, so a missing file returns
        // false without calling the executor.
        var isInstalled = _fileSystem.FileExists(ComposerPath);
        if (isInstalled)
        {
            isInstalled = await _composerCommandExecutor.IsComposerInstalled(ComposerPath);
        }

        return isInstalled;
    }


    protected override async Task InstallDependencies(string dirPath, string commandToInstall, string commandToUpdate)
    {
        // When no extra Composer arguments exist, the out value is null and the interpolation
        // leaves a trailing space, which Trim removes.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Composer, out var composerAdditionalParameters);
        var composerInstallCommand = $"{commandToInstall} {composerAdditionalParameters}".Trim();
        
        var commandResult = await _composerCommandExecutor.ExecuteComposerCommand(dirPath, ComposerPath, args: composerInstallCommand);
        if (commandResult.ExitCode != 0)
        {
            // Only the outdated-lock message in the command's error output switches to the update
            // command; any other failure falls through to the vendor check.
            if (Regex.Match(commandResult.Error, Constants.LockFileOutdatedError).Success)
            {
                var composerUpdateCommand = $"{commandToUpdate} {composerAdditionalParameters}".Trim();

                commandResult = await _composerCommandExecutor.ExecuteComposerCommand(dirPath, ComposerPath, args: composerUpdateCommand);
                // After the update, a failure is raised only if nothing was installed into vendor.
                if (commandResult.ExitCode != 0 && !IsAnyDependenciesInstalled(dirPath))
                {
                    throw ParseInstallCommandError(commandResult, commandToUpdate);
                }
            }
            else if (!IsAnyDependenciesInstalled(dirPath))
            {
                throw ParseInstallCommandError(commandResult, commandToInstall);
            }
        }
    }

    /// <summary>
    /// Any subdirectory under vendor, for example vendor/psr, counts as evidence that packages were
    /// installed.
    /// </summary>
    private bool IsAnyDependenciesInstalled(string dirPath)
    {
        var vendorDirectory = Path.Combine(dirPath, "vendor");
        return _fileSystem.DirectoryExists(vendorDirectory) && _fileSystem.GetDirectories(vendorDirectory).Any();
    }
}

/*
 * Installs Composer dependencies by running the command named composer, with the scan's extra
 * Composer arguments appended. Unlike the fallback service, it has no update retry and no vendor
 * check, so any nonzero exit fails the install.
 */
using Peldera.Logging.Abstractions.Interfaces;

using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Services;

public sealed class ComposerService : ComposerBaseService
{
    private readonly IScanArguments _scanArguments;
    private readonly IComposerCommandExecutor _composerCommandExecutor;
    protected override string ComposerPath => "composer";

    public ComposerService(IComposerCommandExecutor composerCommandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IComposerDependenciesProvider composerDependenciesProvider,
        IFileSystem fileSystem,
        IJsonFileParser jsonFileParser,
        IExtendedLogger logger) : base(
        composerCommandExecutor, composerDependenciesProvider, fileSystem, jsonFileParser, logger)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _composerCommandExecutor = composerCommandExecutor;
    }

    /// <summary>
    /// Asks the executor directly, with no file check, because ComposerPath is a bare command name
    /// and not a file path.
    /// </summary>
    public override Task<bool> IsInstalled()
    {
        return _composerCommandExecutor.IsComposerInstalled(ComposerPath);
    }

    /// <summary>
    /// The update command parameter is ignored here.
    /// </summary>
    protected override async Task InstallDependencies(string workingDirectory, string commandToInstall, string _)
    {
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Composer, out var composerAdditionalParameters);
        var installCommand = $"{commandToInstall} {composerAdditionalParameters}".Trim();

        var commandResult = await _composerCommandExecutor.ExecuteComposerCommand(workingDirectory, ComposerPath, installCommand);

        if (commandResult.ExitCode != 0)
        {
            // The error names the full command, including the extra arguments.
            throw ParseInstallCommandError(commandResult, installCommand);
        }
    }
}

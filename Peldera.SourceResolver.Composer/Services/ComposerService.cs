/*
 * Composer service that uses a composer command found by the command executor and has a strict
 * install step. It counts as installed when composer --version succeeds. Any non-zero exit from
 * install throws the exception built by ParseInstallCommandError, with no update retry and no
 * vendor folder check.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure;
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Composer.Services;

public sealed class ComposerService : ComposerBaseService
{
    private readonly IScanArguments _scanArguments;
    private readonly IComposerCommandExecutor _composerCommandExecutor;
    
    protected override string ComposerPath => "composer";
    public ComposerService(IComposerDependenciesProvider composerDependenciesProvider,
        IComposerCommandExecutor composerCommandExecutor, IScanArgumentsProvider scanArgumentsProvider,
        IJsonFileParser jsonFileParser, IFileSystem fileSystem, IExtendedLogger logger)  :
        base(composerDependenciesProvider, composerCommandExecutor, jsonFileParser, fileSystem, logger)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _composerCommandExecutor = composerCommandExecutor;
    }
    
    public override Task<bool> IsInstalled()
    {
        return _composerCommandExecutor.IsComposerInstalled(ComposerPath);
    }
    
    protected override async Task InstallDependencies(string workingDirectory)
    {
        // If no extra arguments are set, the null value interpolates to nothing, and Trim drops
        // the trailing space.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Composer, out string composerAdditionalParameters);
        var installCommand = $"{ArgsToInstallDependenciesUsingConfig} {composerAdditionalParameters}".Trim();
        var processOutput = await _composerCommandExecutor.ExecuteComposerCommand(workingDirectory, ComposerPath, installCommand);
        if (processOutput.ExitCode != 0)
        {
            // The exception carries the full install command, including any extra arguments.
            throw ParseInstallCommandError(processOutput, installCommand);
        }
    }
}

/*
 * Composer service that runs a fixed absolute executable path and accepts install failures that
 * still leave packages in the vendor folder. It counts as installed only if the file exists and
 * answers --version. Its install step adds any Composer arguments from the scan settings. When
 * Composer reports that the lock file is out of date, it retries with update instead of install.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure;
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Composer.Services;

public sealed class ComposerFallbackService : ComposerBaseService
{
    private readonly IComposerCommandExecutor _composerCommandExecutor;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;

    protected override string ComposerPath
        => "/bin/lordavio-composer-cli";
    
    public ComposerFallbackService(IComposerDependenciesProvider composerDependenciesProvider,
        IComposerCommandExecutor composerCommandExecutor, IScanArgumentsProvider scanArgumentsProvider,
        IJsonFileParser jsonFileParser, IFileSystem fileSystem, IExtendedLogger logger) 
        : base(composerDependenciesProvider, composerCommandExecutor, jsonFileParser, fileSystem, logger)
    {
        _composerCommandExecutor = composerCommandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
    }
    
    public override async Task<bool> IsInstalled()
    {
        // The file check comes first, so --version runs only when the executable exists.
        var exist = _fileSystem.File.Exists(ComposerPath);
        if (exist)
        {
            exist = await _composerCommandExecutor.IsComposerInstalled(ComposerPath);
        }
        
        return exist;
    }

    protected override async Task InstallDependencies(string dirPath)
    {
        // When no extra arguments are configured the value is null, the interpolation leaves a
        // trailing space, and Trim removes it, leaving just the base install arguments.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Composer, out string composerAdditionalParameters);
        var installCommand = $"{ArgsToInstallDependenciesUsingConfig} {composerAdditionalParameters}".Trim();
        var processOutput = await _composerCommandExecutor.ExecuteComposerCommand(dirPath, ComposerPath, installCommand);
        if (processOutput.ExitCode != 0)
        {
            // When the error output has Composer's out-of-date lock file message, the code
            // switches to update, which resolves versions again instead of following the lock
            // file.
            var lockFileOutOfDateMatch = Regex.Match(processOutput.Error,
                "The lock file is not up to date with the latest changes in composer.json. You may be getting outdated dependencies.");
            if (lockFileOutOfDateMatch.Success)
            {
                var updateCommand = $"{ArgsToResolveAndUpdateDependencies} {composerAdditionalParameters}".Trim();
 
                processOutput = await _composerCommandExecutor.ExecuteComposerCommand(dirPath, ComposerPath, updateCommand);
                // A failed update still counts as success when the vendor folder has any
                // subdirectory.
                if (processOutput.ExitCode != 0 && !IsAnyDependenciesInstalled(dirPath))
                {
                    throw ParseInstallCommandError(processOutput, ArgsToResolveAndUpdateDependencies);
                }
            }
            else if (!IsAnyDependenciesInstalled(dirPath))
            {
                throw ParseInstallCommandError(processOutput, ArgsToInstallDependenciesUsingConfig);
            }
        }
    }

    /// <summary>
    /// Any subdirectory under vendor counts as installed dependencies; files alone do not.
    /// </summary>
    private bool IsAnyDependenciesInstalled(string dirPath)
    {
        var vendorFolderPath = Path.Combine(dirPath, "vendor");
        return _fileSystem.Directory.Exists(vendorFolderPath) && _fileSystem.Directory.GetDirectories(vendorFolderPath).Any();
    }
}

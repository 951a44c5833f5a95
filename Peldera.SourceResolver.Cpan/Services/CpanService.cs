/*
 * Resolves a Cpan manifest by running Carton in the manifest's directory and feeding the tree
 * output into the resolution service. When a cpanfile.snapshot exists there, it first tries carton
 * tree alone. Any failure in that attempt is logged and falls through to carton install followed
 * by carton tree. Failures on that second path set a Failed status and message and then throw, so
 * CpanDependencyResolver sees the exception. The installed check also goes through this class,
 * using the same tool name.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Cpan.Model;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Cpan.Services;

public sealed class CpanService : ICpanService
{
    private ICpanCommandExecutor _cpanCommandExecutor;
    private ICpanOutputParserProvider _cpanOutputParserProvider;
    private IFileSystem _fileSystem;
    private IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;
    /// <summary>
    /// Fixed to carton; used for the installed check and for every command this class runs.
    /// </summary>
    private readonly string _cartonPath;

    public CpanService(
        ICpanCommandExecutor cpanCommandExecutor,
        ICpanOutputParserProvider cpanOutputParserProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        _cpanCommandExecutor = cpanCommandExecutor;
        _cpanOutputParserProvider = cpanOutputParserProvider;
        _fileSystem = fileSystem;
        _logger = logger;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _cartonPath = "carton";
    }

    public async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath)
    {
        // For /repo/app/cpanfile this gives /repo/app, the file name cpanfile and the snapshot
        // path /repo/app/cpanfile.snapshot; a null directory name becomes an empty string.
        var workingDirectory = _fileSystem.Path.GetDirectoryName(fullFilePath) ?? string.Empty;
        var manifestFileName = _fileSystem.Path.GetFileName(fullFilePath);
        var snapshotFile = _fileSystem.Path.Combine(workingDirectory, "cpanfile.snapshot");
        
        try
        {
            // With a snapshot present, tree is tried without installing first, whether the
            // manifest itself is the cpanfile or the snapshot.
            if (_fileSystem.File.Exists(snapshotFile))
            {
                var treeOutput = await _cpanCommandExecutor.ExecuteCpanCommand(workingDirectory, _cartonPath, "tree");
                if (treeOutput.ExitCode != 0)
                {
                    // Thrown only to leave this fast path; the catch below logs it and install
                    // runs instead.
                    throw new InvalidOperationException(treeOutput.Error);
                }
                PopulateDependencyResolutionService(dependencyResolutionService, manifestFileName, treeOutput.Output);
                _logger.Debug("Dependencies resolved without running install.");
                return;
            }
        }
        catch (Exception exception)
        {
            // Parse errors from PopulateDependencyResolutionService also land here, so bad tree
            // output on the fast path still leads to a retry through install.
            _logger.Info("Failed to resolve dependencies without running install.", exception);
        }

        // Installs in the manifest's directory; the executor adds any extra scan arguments and
        // proxy variables here as well.
        var installOutput = await InstallDependencies(workingDirectory);
        if (installOutput.ExitCode != 0)
        {
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            dependencyResolutionService
                .SetMessage($"Failed to install dependencies for CPAN.");
            throw ParseInstallCommandError(installOutput, "install");
        }
        var treeCommand = "tree";
        var processOutput = await _cpanCommandExecutor.ExecuteCpanCommand(workingDirectory, _cartonPath, treeCommand);
        // A tree failure reuses the install message text but reports tree as the failed command in
        // the exception.
        if (processOutput.ExitCode != 0)
        {
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            dependencyResolutionService
                .SetMessage($"Failed to install dependencies for CPAN.");
            throw ParseInstallCommandError(processOutput, treeCommand);
        }

        try
        {
            // Only parsing and tree building can fail here; the original error message is kept but
            // wrapped in a hierarchy exception.
            PopulateDependencyResolutionService(dependencyResolutionService, manifestFileName, processOutput.Output);
        }
        catch (Exception exception)
        {
            dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            dependencyResolutionService
                .SetMessage($"Failed to build dependencies hierarchy for CPAN.");

            throw new BuildDependenciesHierarchyException(exception.Message, ResolvingModuleType.Cpan);
        }
    }

    private void PopulateDependencyResolutionService(IDependencyResolutionService dependencyResolutionService,
        string manifestFilePath, string commandResults)
    {
        // The file name, not a full path, is recorded as ManifestFileRelativePath, and the result
        // is marked as complete.
        var parsedDependencies = _cpanOutputParserProvider.Parse(commandResults);
        var resolutionResult = new DependencyServiceResolutionResult<CpanTreeRow>
        {
            IsPartialResult = false,
            Dependencies = parsedDependencies,
            ManifestFileRelativePath = manifestFilePath
        };
        _cpanOutputParserProvider.ResolveTreeDependencies(resolutionResult, dependencyResolutionService);
    }

    private Task<CommandResult> InstallDependencies(string workingDirectory)
    {
        return _cpanCommandExecutor.ExecuteCpanCommand(workingDirectory, _cartonPath, "install");
    }

    private Exception ParseInstallCommandError(
        CommandResult processOutput,
        string installCommand)
    {
        return new InstallDependenciesFailureException(
            "Failed to install Cpan dependencies",
            ResolvingModuleType.Cpan,
            installCommand,
            processOutput.Error,
            processOutput.Output);
    }
    public Task<bool> IsInstalled()
    {
        return _cpanCommandExecutor.IsCpanInstalled(_cartonPath);
    }
}

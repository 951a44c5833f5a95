/*
 * Resolves one Gemfile into dependency results. If a lock file sits next to the manifest, that
 * file is parsed directly. Otherwise the gem and bundler commands are checked, a lock file is
 * generated under a random name in the manifest's directory, parsed, and deleted. All results go
 * through the shared resolution service, which is reset and tagged with the RubyGem module type
 * and the manifest path before any work. Each failure path resets it again and returns a status
 * and message instead of throwing.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGems.CommandExecution;
using Peldera.SourceResolver.RubyGems.LockFileProcessor;

namespace Peldera.SourceResolver.RubyGems;

public sealed class RubyGemsDependencyResolver : IDependencyResolver
{
    private readonly IRubyGemsLockFileProcessor _lockFileProcessor;
    private readonly IRubyGemsCommandExecutorService _commandExecutorService;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public RubyGemsDependencyResolver(
        IDependencyResolutionService dependencyResolutionService,
        IRubyGemsCommandExecutorService commandExecutorService,
        IExecutionTimeCollector executionTimeCollector,
        IRubyGemsLockFileProcessor lockFileProcessor,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _executionTimeCollector = executionTimeCollector;
        _commandExecutorService = commandExecutorService;
        _lockFileProcessor = lockFileProcessor;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        // Timing wraps the whole resolution and is labelled with the flow name, the manifest's
        // relative path and the package manager.
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(resolveOptions, baseDirectory, relativeFilePath),
            "DependencyResolver",
            relativeFilePath,
            "RubyGems",
            false);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve
    (ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        // Options built for another package manager give an empty result without touching the
        // service's state.
        if (resolveOptions is not RubyGemsResolveOptions)
        {
            _logger.Debug("This project should not be resolved by RubyGems");
            return Enumerable.Empty<DependencyResolutionResult>();
        }

        // The reset clears whatever an earlier resolution left in the service before this one's
        // status, module type and manifest path are set.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.None);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.RubyGem);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);

        var fullManifestPath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        var workingDirectory = _fileSystem.Path.GetDirectoryName(fullManifestPath)!;
        // The lock file is looked for in the manifest's own directory, which is also the working
        // directory when a lock file has to be generated.
        var lockFile = _fileSystem.Path.Combine(workingDirectory, Constants.LockFileName);

        if (!_fileSystem.File.Exists(lockFile))
        {
            return await ResolveWithoutLockFile(workingDirectory, relativeFilePath, fullManifestPath);
        }

        try
        {
            // Passing false marks every node as neither development nor test.
            await _lockFileProcessor.ProcessLockFile
                (_dependencyResolutionService, lockFile, false);

            // ToArray takes a snapshot of the returned sequence before the method returns.
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }
        catch (Exception ex)
        {
            // Any parse or conversion failure becomes FailedToProcessLockFile, and
            // FailResolution's reset drops the partly built nodes.
            var errorMessage = $"Failed to process file '{lockFile}'";
            _logger.Warning(errorMessage, ex);
            return FailResolution(DependencyResolverStatus.FailedToProcessLockFile, errorMessage, relativeFilePath);
        }
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveWithoutLockFile
        (string workingDirectory, string relativeFilePath, string fullManifestPath)
    {
        try
        {
            // Both tool checks run before the manifest is checked, so a missing toolchain is
            // reported as RubyGemsUnavailable even when the manifest is also absent.
            var isRubyGemsAvailable = await _commandExecutorService.IsGemAvailable();

            if (!isRubyGemsAvailable)
            {
                return FailResolution(DependencyResolverStatus.RubyGemsUnavailable, "RubyGems not available.",
                    relativeFilePath);
            }

            var isBundlerAvailable = await _commandExecutorService.IsBundlerAvailable();

            if (!isBundlerAvailable)
            {
                // A missing bundler reports the same status as a missing gem command; only the
                // message tells the two apart.
                return FailResolution(DependencyResolverStatus.RubyGemsUnavailable, "Gem Bundler not available.",
                    relativeFilePath);
            }

            if (!_fileSystem.File.Exists(fullManifestPath))
            {
                _logger.Warning($"Failed to process file '{relativeFilePath}'");
                return FailResolution(DependencyResolverStatus.FailedToProcessLockFile,
                    "Could not access manifest file", relativeFilePath);
            }

            // GetRandomFileName gives a bare random name without creating a file, so the generated
            // lock file cannot overwrite a real Gemfile.lock. The command gets the manifest's
            // relative path and this name.
            var manifestLockFile = _fileSystem.Path.GetRandomFileName();
            var lockFileCreationResult = await _commandExecutorService
                .RunLockCreationCommand(workingDirectory, relativeFilePath, manifestLockFile);

            if (!lockFileCreationResult.Success)
            {
                // The command output goes only to the log; the returned message names just the
                // manifest.
                _logger.Warning("Failed generating the lock file for the manifest " + relativeFilePath, null,
                    lockFileCreationResult.Output);
                return FailResolution(DependencyResolverStatus.FailedToProcessLockFile,
                    "Failed generating the lock file for the manifest " + relativeFilePath, relativeFilePath);
            }

            // The directory of fullManifestPath is the same value as workingDirectory, where the
            // command was run.
            var manifestLockFilePath = _fileSystem.Path
                .Combine(Path.GetDirectoryName(fullManifestPath) ??
                         string.Empty, manifestLockFile);
            try
            {
                await _lockFileProcessor.ProcessLockFile
                    (_dependencyResolutionService, manifestLockFilePath, false);
            }
            finally
            {
                // The temporary lock file is deleted whether parsing succeeds or throws, and any
                // exception still reaches the outer catch.
                if (_fileSystem.File.Exists(manifestLockFilePath))
                {
                    _fileSystem.DeleteFile(manifestLockFilePath, _logger);
                }
            }
        }
        catch (Exception ex)
        {
            // Command and parse failures are reported against the manifest's relative path, not
            // the temporary file.
            var errorMessage = $"Failed to process file '{relativeFilePath}'";
            _logger.Warning(errorMessage, ex);
            return FailResolution(DependencyResolverStatus.FailedToProcessLockFile, errorMessage, relativeFilePath);
        }

        // This is reached only when the generated lock file was processed without an exception.
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    /// <summary>
    /// Resets the service so partial nodes are dropped, records the status, message, module type
    /// and manifest path, then ends resolution and returns what the service produces for that
    /// state.
    /// </summary>
    private IEnumerable<DependencyResolutionResult> FailResolution
        (DependencyResolverStatus status, string message, string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetMessage(message);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.RubyGem);
        _dependencyResolutionService.SetDependencyResolverStatus(status);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);

        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }
}

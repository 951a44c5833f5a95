/*
 * Resolves one Gemfile into a dependency tree on the shared resolution service, with tracing and
 * execution timing around it. Resolve resets the service, marks it started, and then looks for a
 * Gemfile.lock next to the manifest. If one is there, the lock file processor fills the service
 * from it. If not, ResolveWithoutLockFile checks that gem and bundler are available, has the
 * command executor write a lock file to a temporary path, processes that file and then deletes it.
 * Failures go through FailResolution, which throws away what was gathered and records a status and
 * message. Every path except a non-RubyGems options object ends in EndDependencyResolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGems.LockFileProcessor;
using Peldera.SourceResolver.RubyGems.LockFileProcessor.CommandExecution;

namespace Peldera.SourceResolver.RubyGems
{
    public sealed class RubyGemsDependencyResolver : IDependencyResolver
    {
        private readonly IRubyGemsLockFileProcessor _lockFileProcessor;
        private readonly IRubyGemsCommandExecutorService _commandExecutorService;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;
        private readonly IUserContext _userContext;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        /// <summary>
        /// Group names passed to the lock creation command when no Gemfile.lock exists.
        /// </summary>
        private readonly string[] _developmentScopesList = { "assets", "asset", "test", "tests", "debug" };

        public RubyGemsDependencyResolver(IRubyGemsLockFileProcessor lockFileProcessor,
            IRubyGemsCommandExecutorService commandExecutorService,
            IDependencyResolutionService dependencyResolutionService,
            IScanArgumentsProvider scanArgumentsProvider,
            IFileSystem fileSystem,
            IUserContextProvider userContextProvider,
            IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector)
        {
            _lockFileProcessor = lockFileProcessor;
            _commandExecutorService = commandExecutorService;
            _dependencyResolutionService = dependencyResolutionService;
            _fileSystem = fileSystem;
            _logger = logger;
            // Scan arguments and user context are read once here and then reused for every file
            // this instance resolves.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _userContext = userContextProvider.GetUserContext();
            _executionTimeCollector = executionTimeCollector;
        }

        /// <summary>
        /// Both public entry points run the same Resolve inside a trace span and a timing
        /// collector. They differ only in parameter order and span name.
        /// </summary>
        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
            string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope) =>
            _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => _executionTimeCollector
                .CollectExecutionTimeForManifestFileByFlowAsync(() => Resolve(resolveOptions, baseDirectory, relativeFilePath),
                    "DependencyResolver", relativeFilePath, ResolvingModuleType.RubyGems.ToString(), false), "RubyGemsDependencyResolver: old tree");

        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath) =>
            _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => _executionTimeCollector
                .CollectExecutionTimeForManifestFileByFlowAsync(() => Resolve(resolveOptions, baseDirectory, relativeFilePath),
                    "DependencyResolver", relativeFilePath, ResolvingModuleType.RubyGems.ToString(), false), "RubyGemsDependencyResolver new tree");

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions,
            string baseDirectory, string relativeFilePath)
        {
            // Options meant for another resolver give an empty result, and the shared service is
            // left untouched.
            if (resolveOptions is not RubyGemsResolveOptions rubyGemsResolveOptions)
            {
                _logger.Debug("This project should not be resolved by RubyGems");
                return Enumerable.Empty<DependencyResolutionResult>();
            }

            // The resolution service is a shared field, so it is reset first to keep data from a
            // previous file out of this result.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ProccessingStarted);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.RubyGems);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            var fullManifestPath = Path.Combine(baseDirectory, relativeFilePath);
            // The lock path is rebuilt from the manifest's directory. For example, base "/repo"
            // with "app/Gemfile" gives "/repo/app/Gemfile.lock".
            var lockFilePath = Path.Combine(Path.GetDirectoryName(fullManifestPath)!, "Gemfile.lock");

            if (!_fileSystem.FileExists(lockFilePath))
            {
                return await ResolveWithoutLockFile(relativeFilePath, fullManifestPath);
            }

            try
            {
                // Lock file entries are always added as non-development here.
                _lockFileProcessor.ProcessLockFile(_dependencyResolutionService, lockFilePath, false);
                return new[] { EndDependencyResolution() };
            }
            catch (Exception ex)
            {
                var errorMessage = $"Failed to process file '{lockFilePath}'";
                _logger.Warning(errorMessage, ex);
                // FailResolution resets the service, so dependencies added before the exception
                // are discarded.
                return FailResolution(DependencyResolverStatus.ProccessingFailed, errorMessage, relativeFilePath);
            }
        }
        
        /// <summary>
        /// Checks run in order: gem, then bundler, then the manifest file. The first one that fails
        /// ends the method with its own status and message.
        /// </summary>
        private async Task<IEnumerable<DependencyResolutionResult>> ResolveWithoutLockFile(string relativeFilePath, string fullManifestPath)
        {
            try
            {
                var isGemAvailable = await _commandExecutorService.IsGemAvailable();
                if (!isGemAvailable)
                {
                    return FailResolution(DependencyResolverStatus.CntrFailed, "RubyGems not available.",
                        relativeFilePath);
                }

                var isBundlerAvailable = await _commandExecutorService.IsBundlerAvailable();
                if (!isBundlerAvailable)
                {
                    return FailResolution(DependencyResolverStatus.CntrFailed, "Gem Bundler not available.",
                        relativeFilePath);
                }

                if (!_fileSystem.FileExists(fullManifestPath))
                {
                    _logger.Warning($"Failed to process file '{relativeFilePath}'");
                    return FailResolution(DependencyResolverStatus.ProccessingFailed, "Could not access manifest file",
                        relativeFilePath);
                }

                // The generated lock file goes to a temporary path, not next to the manifest.
                var manifestLockFilePath = _userContext.GetTempFilePath();
                var result = await _commandExecutorService.RunLockCreationCommand(relativeFilePath, manifestLockFilePath, _developmentScopesList);
                // A failed command is only logged. Processing still goes on with whatever is at
                // the temporary path, and any exception from that lands in the outer catch.
                if (!result.Success)
                {
                    _logger.Warning($"failed generating the lock file for the manifest {relativeFilePath}", null, result.Output);
                }

                try
                {
                    _lockFileProcessor.ProcessLockFile(_dependencyResolutionService, manifestLockFilePath, false);
                }
                finally
                {
                    // The temporary file is removed whether or not processing succeeded.
                    if (_fileSystem.FileExists(manifestLockFilePath)) _fileSystem.DeleteFile(manifestLockFilePath);
                }
            }
            catch (Exception ex)
            {
                var errorMessage = $"Failed to process file '{relativeFilePath}'";
                _logger.Warning(errorMessage, ex);
                return FailResolution(DependencyResolverStatus.ProccessingFailed, errorMessage, relativeFilePath);
            }

            return new[] { EndDependencyResolution() };
        }

        /// <summary>
        /// Starts from a clean service, so the result carries only this status, message, module
        /// type and file.
        /// </summary>
        private IEnumerable<DependencyResolutionResult> FailResolution(DependencyResolverStatus status,
            string message, string relativeFilePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetMessage(message);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.RubyGems);
            _dependencyResolutionService.SetDependencyResolverStatus(status);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);

            return new[] { EndDependencyResolution() };
        }

        /// <summary>
        /// Scan arguments decide whether the old or the new tree form is produced.
        /// </summary>
        private DependencyResolutionResult EndDependencyResolution() =>
            !_scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolutionOldTree() 
                : _dependencyResolutionService.EndDependencyResolution();
    }
}

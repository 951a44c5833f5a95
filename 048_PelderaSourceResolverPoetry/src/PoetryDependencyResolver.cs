/*
 * Resolves one Poetry manifest into a dependency resolution result. Both public entry points run
 * the same BuildDependencyResolutionResults inside a logging span and an execution-time
 * measurement. They differ only in argument order and span label, and the scan arguments choose
 * the output format. The build resets the shared resolution service, filters out options not meant
 * for Poetry, and lets the Poetry service fill the service with the tree. Every outcome, including
 * caught exceptions, is then mapped to a status through GetDependencyResolutionResult.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Poetry.Services;

namespace Peldera.SourceResolver.Poetry
{
    public sealed class PoetryDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Stateful collector shared with the Poetry service: it is reset at the start of each
        /// build, filled during tree resolution and closed by GetDependencyResolutionResult.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IPoetryService _poetryService;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public PoetryDependencyResolver(
            IDependencyResolutionService dependencyResolutionService,
            IPoetryService poetryService,
            IScanArgumentsProvider scanArgumentsProvider,
            IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector)
        {
            _dependencyResolutionService = dependencyResolutionService;
            _poetryService = poetryService;
            // Scan arguments are fetched once here; ShouldUseNewTreeStructure on this value
            // decides between the new and old result formats for every call.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            // The "old tree" label only names the span; the format returned still follows
            // ShouldUseNewTreeStructure, not which entry point was called.
            return _logger.CaptureSpanAsync($"File: {relativeFilePath}", async () =>
                await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
                        BuildDependencyResolutionResults(scope, resolveOptions, baseDirectory, relativeFilePath),
                    nameof(DependencyResolver),
                    relativeFilePath,
                    ResolvingModuleType.Poetry.ToString()),
                $"{nameof(PoetryDependencyResolver)}: old tree");
        }

        public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            return _logger.CaptureSpanAsync($"File: {relativeFilePath}", async () =>
                await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
                        BuildDependencyResolutionResults(scope, resolveOptions, baseDirectory, relativeFilePath),
                    nameof(DependencyResolver),
                    relativeFilePath,
                    ResolvingModuleType.Poetry.ToString()),
                $"{nameof(PoetryDependencyResolver)}: new tree");
        }

        private async Task<IEnumerable<DependencyResolutionResult>> BuildDependencyResolutionResults(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            _logger.Info("Started Poetry ResolveDependencies");
            // Reset must come first so that status, file or tree data left on the service by an
            // earlier manifest does not end up in this result.
            _dependencyResolutionService.ResetDependencyResolution();

            // Either a different options type or a non-Poetry dependency type returns a bare
            // result object of the configured version without setting status, file or message on
            // the service.
            if (resolveOptions is not PoetryResolveOptions poetryResolveOptions ||
                resolveOptions.DependencyType != DependencyType.Poetry)
            {
                _logger.Debug("This project should not be resolved by Poetry");
                return _scanArguments.ShouldUseNewTreeStructure
                    ? new DependencyResolutionResultV2().ToArray()
                    : new DependencyResolutionResultV1().ToArray();
            }

            // The analyzer sets this when the entry is poetry.lock itself; such files end with
            // status FileShouldNotBeResolved and no commands are run.
            if (poetryResolveOptions.FileShouldNotBeResolved)
            {
                return GetDependencyResolutionResult(DependencyResolverStatus.FileShouldNotBeResolved, relativeFilePath).ToArray();
            }
            
            try
            {
                // Fills _dependencyResolutionService with the tree; the service is passed in so
                // both classes work on the same instance.
                await _poetryService.ResolveDependencyTree(scope, poetryResolveOptions, baseDirectory, relativeFilePath, _dependencyResolutionService);
            }
            catch (PackageManagerException ex)
            {
                // A PackageManagerException carries its own status, which is reported as is; any
                // other exception below is reported as ExceptionThrown, and both keep the
                // exception message.
                ex.Log(_logger);
                return GetDependencyResolutionResult(ex.Status, relativeFilePath, ex.Message).ToArray();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex.Message, ex);
                return GetDependencyResolutionResult(DependencyResolverStatus.ExceptionThrown, relativeFilePath, ex.Message).ToArray();
            }
            
            // Reached only when tree resolution completed without throwing.
            return GetDependencyResolutionResult(DependencyResolverStatus.Success, relativeFilePath).ToArray();
        }

        private DependencyResolutionResult GetDependencyResolutionResult(
            DependencyResolverStatus dependencyResolverStatus,
            string manifestFileRelativePath,
            string message = null)
        {
            // All four setters run before the End call so the closed result carries them; a null
            // message is stored as an empty string.
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Poetry);
            _dependencyResolutionService.SetDependencyResolverStatus(dependencyResolverStatus);
            _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
            _dependencyResolutionService.SetMessage(message ?? string.Empty);
            // New-tree scans end with EndDependencyResolution, others with
            // EndDependencyResolutionOldTree.
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }
    }
}

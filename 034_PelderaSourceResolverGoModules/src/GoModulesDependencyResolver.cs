/*
 * Builds the dependency result for one Go manifest file by running a graph generator, feeding its
 * output to a graph parser, and collecting the outcome in a shared dependency resolution service.
 * Both public entry points run the same flow, wrapped in a logging span. The flow runs in order: a
 * guard on the options type, a short-circuit for files flagged as not to be resolved, the normal
 * graph generation, and, only when that throws and partial results are enabled, a fallback
 * generation. Every path that builds a result calls the service in the same order: reset, set
 * defaults, set message and status, then end. Whether the new or old tree shape is ended depends
 * on ShouldUseNewTreeStructure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.GoModules.GraphGenerator;
using Peldera.SourceResolver.GoModules.GraphParser;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Deny;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules
{
    public sealed class GoModulesDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// A single stateful instance that every result-building path resets, fills and ends, so
        /// one result must be ended before the next one is started on the same resolver.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IGraphGeneratorService _graphGeneratorService;
        private readonly IGraphParserService _parserService;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public GoModulesDependencyResolver(
            IDependencyResolutionService dependencyResolutionService,
            IGraphGeneratorService graphGeneratorService,
            IScanArgumentsProvider scanArgumentsProvider,
            IGraphParserService parserService,
            IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector)
        {
            _dependencyResolutionService = dependencyResolutionService;
            // The scan arguments are read once here, so flags such as ShouldUseNewTreeStructure
            // and ShouldResolvePartialResults are fixed for the lifetime of this resolver.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _graphGeneratorService = graphGeneratorService;
            _parserService = parserService;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            // This entry point and ResolveDependenciesNewTree run the same BuildResolutionResult.
            // Only the span label differs; the tree shape comes from the scan arguments, not from
            // which method was called.
            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath),
                nameof(GoModulesDependencyResolver) + ": old tree");
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory, string relativeFilePath)
        {
            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}",
                () => BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath),
                nameof(GoModulesDependencyResolver) + ": new tree");
        }

        private async Task<IEnumerable<DependencyResolutionResult>> BuildResolutionResult(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            _logger.Info($"Started GoModules {nameof(ResolveDependencies)}");

            // Guards against options built for another resolver. If resolveOptions is not
            // GoModulesResolveOptions, or its DependencyType is not GoModules, nothing is
            // resolved.
            if (resolveOptions is not GoModulesResolveOptions options ||
                resolveOptions.DependencyType != DependencyType.GoModules)
            {
                _logger.Debug("This project should not be resolved by GoModules");
                // This result carries null and never touches the dependency resolution service.
                // Only its type follows the tree-structure flag.
                return _scanArguments.ShouldUseNewTreeStructure
                    ? new DependencyResolutionResultV2(null!).ToArray()
                    : new DependencyResolutionResultV1(null).ToArray();
            }

            // The analyzer sets this flag for a go.sum entry whose own path was found as the lock
            // file, so such entries get a ShouldNotBeResolved status instead of a graph.
            if (options.FileShouldNotBeResolved)
            {
                return GetShouldNotBeResolvedResult(relativeFilePath).ToArray();
            }

            DependencyResolutionResult results;

            try
            {
                // The normal flow is timed under the "DependencyResolver" flow name, with the last
                // argument false. The fallback call below passes true.
                results = await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() => TryNormalFlow(scope, baseDirectory, relativeFilePath, options), "DependencyResolver", relativeFilePath, ResolvingModuleType.GoModules.ToString(), false);
            }
            catch (PrerequisiteException e)
            {
                // A PrerequisiteException maps to ExternalResolverNotAvailable and never reaches
                // the fallback. Because this catch comes before the general one, it takes these
                // exceptions first.
                e.Log(_logger);
                return GetNotAvailableResult(relativeFilePath, e.Message).ToArray();
            }
            catch (Exception e)
            {
                // Only a thrown exception gets here. A generator that returns a non-zero exit code
                // already yields a Failed result inside TryNormalFlow, and the fallback is not
                // tried for it.
                if (!_scanArguments.ShouldResolvePartialResults)
                {
                    _logger.Warning(e.Message, e);
                    return GetFailedResult(relativeFilePath, e.Message).ToArray();
                }

                // If the fallback itself throws, the exception is not caught here and leaves this
                // method.
                results = await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() => TryFallBackFlow(scope, baseDirectory, relativeFilePath), "DependencyResolver", relativeFilePath, ResolvingModuleType.GoModules.ToString(), true);
            }

            return results.ToArray();
        }

        private async Task<DependencyResolutionResult> TryNormalFlow(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath, GoModulesResolveOptions options)
        {
            var graphGenerationResult =
                await _graphGeneratorService.GenerateDependenciesGraph(scope, baseDirectory, relativeFilePath, options);

            // The property pattern is also false for a null result, so both a null result and any
            // non-zero exit code take the failed branch.
            if (graphGenerationResult is not { ExitCode: 0 })
            {
                return GetFailedResult(relativeFilePath, graphGenerationResult.ErrorMessage);
            }

            // The service is filled only after a successful generation. Its status may still end
            // up Failed if parsing throws.
            PopulateDependencyResolutionService(relativeFilePath, graphGenerationResult);

            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        private async Task<DependencyResolutionResult> TryFallBackFlow(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath)
        {
            GraphGenerationResult? graphGenerationResult;

            try
            {
                _logger.Info("GoModules could not resolve in standard way, working with fallback logic");
                // The fallback generation takes no options, unlike the normal call.
                graphGenerationResult = await _graphGeneratorService.GenerateDependenciesGraphFallback(scope, baseDirectory, relativeFilePath);
            }
            catch (Exception e)
            {
                _logger.Warning(e.Message, e);
                // An exception from the fallback generator becomes a result with exit code 1, so
                // it flows into the same failed branch as a non-zero exit instead of propagating.
                graphGenerationResult = new GraphGenerationResult
                {
                    ErrorMessage = e.Message,
                    ExitCode = 1
                };
            }

            if (graphGenerationResult is not { ExitCode: 0 })
            {
                return GetFailedResult(relativeFilePath, graphGenerationResult.ErrorMessage);
            }

            PopulateDependencyResolutionService(relativeFilePath, graphGenerationResult);

            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Resets the shared service, records the file and module type, then lets the parser write
        /// dependencies into the service. It leaves the status set but does not end the resolution,
        /// so the caller must call EndDependencyResolution or EndDependencyResolutionOldTree
        /// afterwards.
        /// </summary>
        private void PopulateDependencyResolutionService(string relativeFilePath, GraphGenerationResult graphGenerationResult)
        {
            // Resetting first clears anything left over from an earlier file before the defaults
            // and the parsed graph are written.
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(relativeFilePath);

            try
            {
                _parserService.ParseGraph(_dependencyResolutionService, graphGenerationResult.Output);
                // The status comes from the generation result's IsFallback value. For example,
                // output flagged as fallback that parses cleanly is reported as PartialSuccess,
                // not Success.
                _dependencyResolutionService.SetDependencyResolverStatus(
                    graphGenerationResult.IsFallback
                        ? DependencyResolverStatus.PartialSuccess
                        : DependencyResolverStatus.Success);
            }
            catch (Exception e)
            {
                _logger.Warning(e.Message, e);
                // A parse failure is recorded on the service, not rethrown, so the caller still
                // ends the resolution and returns a Failed result carrying this message.
                _dependencyResolutionService.SetMessage(e.Message);
                _dependencyResolutionService.SetDependencyResolverStatus(
                    DependencyResolverStatus.Failed);
            }
        }

        /// <summary>
        /// Builds a result that has only the file, the module type and a ShouldNotBeResolved
        /// status, without running any generator.
        /// </summary>
        private DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(manifestFileRelativePath);

            _dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.ShouldNotBeResolved);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Used when a PrerequisiteException is caught. It stores the exception message and the
        /// ExternalResolverNotAvailable status.
        /// </summary>
        private DependencyResolutionResult GetNotAvailableResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(manifestFileRelativePath);

            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.ExternalResolverNotAvailable);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Shared by the guard on the generator exit code and the exception path. The message is
        /// either the generator's ErrorMessage or the exception text.
        /// </summary>
        private DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(manifestFileRelativePath);

            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }

        /// <summary>
        /// Every result path calls this right after the reset, so each result names its manifest
        /// file and the GoModules module type.
        /// </summary>
        private void SetDefaultResolutionValues(string relativeFilePath)
        {
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.GoModules);
        }
    }
}

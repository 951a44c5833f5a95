/*
 * Resolves one SwiftPm manifest into dependency resolution results. Both public entry points run
 * the same private flow inside a logging span and differ only in the span label. The flow rejects
 * options that are not active SwiftPm options, then runs the resolution command and builds results
 * from its output, timing the run. A missing prerequisite yields a not-available result. Any other
 * failure yields a failed result unless partial results are allowed, in which case the fallback
 * system runs under its own timing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.SwiftPm.DependencyResolution;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.SwiftPm;

public sealed class SwiftDependencyResolver : IDependencyResolver
{
    private readonly ISwiftPmCommandExecutor _commandExecutor;
    private readonly ISwiftPmResultsBuilder _resultsBuilder;
    private readonly ISwiftPmFallbackSystem _fallbackSystem;
    /// <summary>
    /// Read once at construction, so the partial-results switch stays fixed for the lifetime of
    /// this instance.
    /// </summary>
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public SwiftDependencyResolver(
        IScanArgumentsProvider scanArgumentsProvider,
        ISwiftPmCommandExecutor commandExecutor,
        ISwiftPmResultsBuilder resultsBuilder,
        ISwiftPmFallbackSystem fallbackSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        _logger = logger;
        _resultsBuilder = resultsBuilder;
        _fallbackSystem = fallbackSystem;
        _commandExecutor = commandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _executionTimeCollector = executionTimeCollector;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string manifestFileRelativePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope) =>
        _logger.CaptureSpanAsync($"File: {manifestFileRelativePath}", () => ResolveDependencies(scope, resolveOptions, manifestFileRelativePath), "SwiftDependencyResolver: old tree");

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string manifestFileRelativePath) => 
        _logger.CaptureSpanAsync($"File: {manifestFileRelativePath}", () => ResolveDependencies(scope, resolveOptions, manifestFileRelativePath), "SwiftDependencyResolver: new tree");

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string manifestFileRelativePath)
    {
        // This child scope is shared by the normal flow and the fallback flow.
        var swiftScope = scope.StartNewScope(nameof(SwiftDependencyResolver));
        // The pattern fails for null options, for other option types and for ignored SwiftPm
        // options, so all three return the should-not-be-resolved result.
        if (resolveOptions is not SwiftPmResolveOptions {ShouldBeIgnored: false})
        {
            _logger.Debug("This project should not be resolved by SwiftPm");
            return _resultsBuilder.GetShouldNotBeResolvedResult(manifestFileRelativePath).ToArray();
        }

        try
        {
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() => ResolveDependenciesNormalFlow(swiftScope, manifestFileRelativePath),
                "DependencyResolver", manifestFileRelativePath, ResolvingModuleType.SwiftPm.ToString());
        }
        catch (PrerequisiteException ex)
        {
            // Prerequisite failures never reach the fallback; the tool is reported as not
            // available, with the exception's message.
            ex.Log(_logger);
            return _resultsBuilder.GetSwiftPmNotAvailableResult(manifestFileRelativePath, ex.Message).ToArray();
        }
        catch (Exception ex)
        {
            // Without partial results the error only becomes a failed result. With partial results
            // the fallback runs, and any exception it throws is not caught here.
            if (!_scanArguments.ShouldResolvePartialResults)
            {
                _logger.Warning(ex.Message, ex);
                return _resultsBuilder.GetFailedResult(manifestFileRelativePath, ex.Message).ToArray();
            }

            _logger.Info(
                $"{nameof(SwiftDependencyResolver)} could not resolve in standard way, working with fallback logic", ex);
            // The extra true argument separates this timing call from the normal-flow one.
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() => ResolveDependenciesFallbackFlow(swiftScope, manifestFileRelativePath),
                "DependencyResolver", manifestFileRelativePath, ResolvingModuleType.SwiftPm.ToString(), true);
        }
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNormalFlow(IScanMetadataCollectionScope swiftScope, string manifestFileRelativePath)
    {
        var commandResult = await _commandExecutor.ExecuteDependencyResolutionCommand(swiftScope, manifestFileRelativePath);
        // Only the command's Output is used. ToArray runs inside the timed call, so errors raised
        // while building results surface there and reach the catches in the caller.
        return _resultsBuilder.GetResolutionResults(manifestFileRelativePath, commandResult.Output).ToArray();
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesFallbackFlow(IScanMetadataCollectionScope swiftScope, string manifestFileRelativePath) =>
        (await _fallbackSystem.GetResolutionResults(swiftScope, manifestFileRelativePath)).ToArray();
}

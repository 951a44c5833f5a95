/*
 * Resolves one SwiftPm manifest into dependency results by taking an ignore, normal or fallback
 * path. Options that are not SwiftPm options, or are marked ignored, yield a not-resolved result
 * without any further work. The normal path, timed per manifest, either runs the resolution
 * command and builds results from its output, or builds results without running it. A missing
 * prerequisite gives a not-available result. Any other failure gives a failed result, unless
 * partial results are allowed, in which case the fallback system runs under its own timing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.SwiftPm.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm;

public sealed class SwiftDependencyResolver : IDependencyResolver
{
    private readonly IExtendedLogger _logger;
    private readonly ISwiftPmResultsBuilder _resultsBuilder;
    private readonly ISwiftPmFallbackSystem _fallbackSystem;
    private readonly ISwiftPmCommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;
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
        // Scan arguments are read once at construction, so the partial-results switch stays fixed
        // for the life of this instance.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _executionTimeCollector = executionTimeCollector;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string manifestFileRelativePath,
        ResolveOptions resolveOptions)
    {
        // Only reorders the arguments into the private async overload.
        return ResolveDependencies(resolveOptions, manifestFileRelativePath, baseDirectory);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(ResolveOptions resolveOptions, string manifestFileRelativePath, string baseDirectory)
    {
        // The pattern both checks the type and binds the typed options used below.
        if (resolveOptions is not SwiftPmResolveOptions swiftPmResolveOptions || swiftPmResolveOptions.ShouldBeIgnored)
        {
            _logger.Debug("This file should not be resolved by SwiftPm", manifestFileRelativePath);
            return _resultsBuilder.GetShouldNotBeResolvedResult(manifestFileRelativePath).ToArray();
        }

        try
        {
            // Awaiting inside the try lets failures from the timed flow reach the catch blocks.
            // This call differs from the fallback call only in its final flag.
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => ResolveDependenciesNormalFlow(baseDirectory, manifestFileRelativePath, swiftPmResolveOptions.ShouldExecuteCommand),
                "DependencyResolver",
                manifestFileRelativePath,
                "SwiftPm",
                false);
        }
        catch (PrerequisiteException swiftPmEx)
        {
            // Prerequisite failures are handled apart from other errors and never trigger the
            // fallback.
            swiftPmEx.Log(_logger);
            return _resultsBuilder.GetSwiftPmNotAvailableResult(manifestFileRelativePath, swiftPmEx.Message).ToArray();
        }
        catch (Exception ex)
        {
            // Without partial results, any other failure ends here with a failed result.
            if (!_scanArguments.ShouldResolvePartialResults)
            {
                _logger.Warning(ex.Message, ex);
                return _resultsBuilder.GetFailedResult(manifestFileRelativePath, ex.Message).ToArray();
            }

            _logger.Info("SwiftDependencyResolver could not resolve in standard way, working with fallback logic", ex);

            // An exception thrown by the fallback itself is not caught in this method.
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => ResolveDependenciesFallbackFlow(manifestFileRelativePath),
                "DependencyResolver",
                manifestFileRelativePath,
                "SwiftPm",
                true);
        }
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNormalFlow(string baseDirectory, string manifestFileRelativePath,
        bool shouldExecuteCommand)
    {
        // The options analyzer sets this flag to true for every manifest except a Package.resolved
        // file, whose entry gets false.
        if (shouldExecuteCommand)
        {
            var result = await _commandExecutor.ExecuteDependencyResolutionCommand(manifestFileRelativePath);
            return _resultsBuilder.GetResolutionResults(manifestFileRelativePath, result.Output).ToArray();
        }

        // Without the command, results are built from the base directory and the manifest path
        // alone.
        return _resultsBuilder.GetPackageResolvedResults(baseDirectory, manifestFileRelativePath).ToArray();
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesFallbackFlow(string manifestFileRelativePath)
    {
        var fallbackResult = await _fallbackSystem.GetResolutionResults(manifestFileRelativePath);
        return fallbackResult.ToArray();
    }
}

/*
 * Resolves the dependencies of one Go manifest into a DependencyResolutionResult. It first rejects
 * options that are not GoModules options, and it turns files flagged to be skipped into a
 * NotSupported result. Otherwise it generates a module graph, parses it into the shared dependency
 * resolution service, and returns whatever that service builds. Missing prerequisites give a
 * NotAvailable result. Any other error gives a Failed result, or, when partial results are
 * enabled, leads to a fallback graph whose success is marked SoftFailed. Every result, successful
 * or not, is produced by the same sequence on the service: Reset, set file and module type, set
 * status or message, then End.
 */
using System.IO.Abstractions;
using Autofac.Features.AttributeFilters;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.GoModules.GraphGenerator;
using Peldera.SourceResolver.GoModules.GraphParser;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesDependencyResolver : IDependencyResolver 
{
    /// <summary>
    /// Stateful builder shared by every path in this class. Each result comes from a Reset, a
    /// series of Set and Add calls, and a closing EndDependencyResolution. The sequence for one
    /// result should therefore finish before another begins on this instance.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IGraphGeneratorService _graphGeneratorService;
    private readonly IGraphParserService _parserService;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public GoModulesDependencyResolver(IDependencyResolutionService dependencyResolutionService,
        IGraphGeneratorService graphGeneratorService,
        IScanArgumentsProvider scanArgumentsProvider,
        IGraphParserService parserService,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        _dependencyResolutionService = dependencyResolutionService;
        // Scan arguments are fetched once here and reused for every call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _graphGeneratorService = graphGeneratorService;
        _parserService = parserService;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath, ResolveOptions resolveOptions)
        => BuildResolutionResult(resolveOptions, baseDirectory, relativeFilePath);

    private async Task<IEnumerable<DependencyResolutionResult>> BuildResolutionResult(ResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath)
    {
        _logger.Info("Started GoModules ResolveDependencies");
        // The type pattern both casts and guards. Any other options type, or a GoModules options
        // object whose DependencyType differs, yields a result built from null rather than an
        // exception.
        if (resolveOptions is not GoModulesResolveOptions options || resolveOptions.DependencyType != DependencyType.GoModules)
        {
            _logger.Debug("This project should not be resolved by GoModules");
            return new DependencyResolutionResult(null).ToArray();
        }
        // GoModulesResolveOptionsAnalyzer sets this when the listed file is the sibling go.sum
        // itself. Such entries get a NotSupported result without any graph being generated.
        if (options.FileShouldNotBeResolved)
            return GetShouldNotBeResolvedResult(relativeFilePath).ToArray();
        DependencyResolutionResult results;
        try
        {
            // The normal flow is timed under the DependencyResolver flow name for this manifest. A
            // non-zero exit code there becomes a Failed result directly and never reaches the
            // fallback below.
            results = await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => TryNormalFlow(baseDirectory, relativeFilePath, options), "DependencyResolver",
                relativeFilePath, "GoModules");
        }
        catch (PrerequisiteException prerequisiteEx)
        {
            // Missing prerequisites are reported as NotAvailable and never trigger the fallback,
            // because this catch comes before the general one.
            prerequisiteEx.Log(_logger);
            return GetNotAvailableResult(relativeFilePath, prerequisiteEx.Message).ToArray();
        }
        catch (Exception ex)
        {
            // An unexpected error leads to the fallback graph only when partial results are
            // enabled. Otherwise the error message becomes a Failed result.
            if (!_scanArguments.ShouldResolvePartialResults)
            {
                _logger.Warning(ex.Message, ex);
                return GetFailedResult(relativeFilePath, ex.Message).ToArray();
            }
            // Timed the same way but tagged as fallback. An exception escaping TryFallBackFlow
            // here is not caught by this method.
            results = await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => TryFallBackFlow(baseDirectory, relativeFilePath), "DependencyResolver",
                relativeFilePath, "GoModules", fallback: true);
        }

        return results.ToArray();
    }

    private async Task<DependencyResolutionResult> TryNormalFlow(string baseDirectory, string relativeFilePath, GoModulesResolveOptions options)
    {
        // A null result, or any non-zero exit code such as 1, counts as failure. The error message
        // is passed on, or null when the result itself is null.
        var initializationResult = await _graphGeneratorService.GenerateDependenciesGraph(baseDirectory, relativeFilePath, options);
        if (initializationResult is null || initializationResult.ExitCode != 0)
        {
            return GetFailedResult(relativeFilePath, initializationResult?.ErrorMessage);
        }
        PopulateDependencyResolutionService(relativeFilePath, initializationResult);
        
        return _dependencyResolutionService.EndDependencyResolution();
    }

    private async Task<DependencyResolutionResult> TryFallBackFlow(string baseDirectory, string relativeFilePath)
    {
        GraphGenerationResult initializationResult;
        try
        {
            _logger.Info($"GoModules could not resolve in standard way, working with fallback logic");
            initializationResult = await _graphGeneratorService.GenerateDependenciesGraphFallback(baseDirectory, relativeFilePath);
        }
        catch (Exception e)
        {
            _logger.Warning(e.Message, e);
            // Turning the exception into an exit-code-1 result lets the shared check below produce
            // a Failed result instead of throwing.
            initializationResult = new GraphGenerationResult { ErrorMessage = e.Message, ExitCode = 1 };
        }
        if (initializationResult is null || initializationResult.ExitCode != 0)
        {
            return GetFailedResult(relativeFilePath, initializationResult?.ErrorMessage);
        }
        PopulateDependencyResolutionService(relativeFilePath, initializationResult);
        
        return _dependencyResolutionService.EndDependencyResolution();
    }
    
    /// <summary>
    /// Order matters: Reset clears the previous manifest's state, the defaults set file and module
    /// type, the parser then adds dependencies, and only after that is the status set. Fallback
    /// output is marked SoftFailed so it can be told apart from a full Success. A parser exception
    /// sets the message and a Failed status.
    /// </summary>
    private void PopulateDependencyResolutionService(string relativeFilePath, GraphGenerationResult graphGenerationResult)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        SetDefaultResolutionValues(relativeFilePath);
        // https://go.dev/ref/mod#versions
        try
        {
            _parserService.ParseGraph(_dependencyResolutionService, graphGenerationResult.Output);
            _dependencyResolutionService.SetDependencyResolverStatus(graphGenerationResult.IsFallback
                ? DependencyResolverStatus.SoftFailed
                : DependencyResolverStatus.Success);
        }
        catch (Exception e)
        {
            _logger.Warning(e.Message, e);
            _dependencyResolutionService.SetMessage(e.Message);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
        }
    }

    /// <summary>
    /// The three result helpers follow the same Reset, defaults, status, End sequence and differ
    /// only in status and message.
    /// </summary>
    private DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        SetDefaultResolutionValues(manifestFileRelativePath);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NotSupported);
        return _dependencyResolutionService.EndDependencyResolution();
    }

    private DependencyResolutionResult GetNotAvailableResult(string manifestFileRelativePath, string errorMessage)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        SetDefaultResolutionValues(manifestFileRelativePath);
        _dependencyResolutionService.SetMessage(errorMessage);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NotAvailable);
        return _dependencyResolutionService.EndDependencyResolution();
    }

    private DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        SetDefaultResolutionValues(manifestFileRelativePath);
        _dependencyResolutionService.SetMessage(errorMessage);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
        return _dependencyResolutionService.EndDependencyResolution();
    }

    /// <summary>
    /// Every result carries the manifest path and the GoModules module type, whatever its status.
    /// </summary>
    private void SetDefaultResolutionValues(string relativeFilePath)
    {
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.GoModules);
    }
}

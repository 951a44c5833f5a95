/*
 * Resolves the dependencies of one pip requirements file. Both public entry points wrap the same
 * private Resolve call in a tracing span and an execution-time measurement; they differ only in
 * span name. Resolve first resets and primes the injected dependency resolution service for the
 * file. It then builds a pip command executor for the configured Python versions and lets the
 * keyed "RequirementsResolution" service fill the resolution service. Finally it reads the results
 * back in old-tree or new-tree shape, chosen by the scan arguments.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac.Features.Indexed;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Apm.Extensions;

using IDependencyResolver = Peldera.SourceResolver.PackageManagersDomain.DependencyResolution.IDependencyResolver;

namespace Peldera.SourceResolver.Pip;

[SuppressMessage("Minor Code Smell", "S1118:Utility classes should not have public constructors", Justification = "Autofac constructor")]
internal sealed class 
    PipRequirementsDependencyResolver : IDependencyResolver
{
    /// <summary>
    /// Stateful collector that is reset and refilled on every Resolve call, so one instance should
    /// not serve overlapping calls.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IPipCommandExecutorFactory _pipCommandExecutorFactory;
    /// <summary>
    /// Picked by key from the Autofac index; the key must match the name registered in
    /// PipRegistrarModule, or the index lookup fails at construction.
    /// </summary>
    private readonly IPipResolutionService _pipResolutionService;
    /// <summary>
    /// Read once in the constructor, so later changes from the provider are not seen by this
    /// instance.
    /// </summary>
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    
    public PipRequirementsDependencyResolver(
        IIndex<string, IPipResolutionService> pipResolutionServices,  
        IDependencyResolutionService dependencyResolutionService,
        IPipCommandExecutorFactory pipCommandExecutorFactory,
        IScanArgumentsProvider scanArguments,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        _pipResolutionService = pipResolutionServices["RequirementsResolution"];
        _dependencyResolutionService = dependencyResolutionService;
        _pipCommandExecutorFactory = pipCommandExecutorFactory;
        _scanArguments = scanArguments.GetScanArguments();
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // Both the span name and the timing labels are fixed strings; only the span suffix "old
        // tree" tells the two entry points apart in traces.
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}",
            () => _executionTimeCollector
                .CollectExecutionTimeForManifestFileByFlowAsync(() =>
                        Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
                    packageManagerName: "DependencyResolver",
                    relativeFilePath: relativeFilePath,
                    moduleName: ResolvingModuleType.Direct
                        .ToString()), nameof(PipRequirementsDependencyResolver) + ": old tree");
    }

    /// <summary>
    /// Runs exactly the same Resolve path as ResolveDependencies. The result shape follows
    /// _scanArguments.ShouldUseNewTreeStructure, not which method was called.
    /// </summary>
    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}",
            () => _executionTimeCollector
                .CollectExecutionTimeForManifestFileByFlowAsync(() =>
                        Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
                    packageManagerName: "DependencyResolver",
                    relativeFilePath: relativeFilePath,
                    moduleName: ResolvingModuleType.Direct
                        .ToString()), nameof(PipRequirementsDependencyResolver) + ": new tree");
    }

    private IEnumerable<DependencyResolutionResult> EndDependencyResolution()
    {
        // ToArray forces the results out of the service now, before a later Resolve call resets
        // it.
        return (_scanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree()).ToArray();
    }

    /// <summary>
    /// The order matters: reset and setup, then executor creation, then resolution, then collecting
    /// results.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        // The inner scope is disposed when the method returns, including on exceptions. It is
        // given only to the executor factory, while the outer scope goes to the resolution
        // service.
        using var internalScope = scope.StartNewScope(nameof(PipRequirementsDependencyResolver));
        // Clears results left from the previous file before any new data is written into the
        // shared service.
        SetupDependencyResolutionService(relativeFilePath);

        // Explicit class cast, so options of any other ResolveOptions type throw
        // InvalidCastException here.
        var pipResolveOptions = (PipResolveOptions) resolveOptions;
        IEnumerable<PythonVersion> pythonVersions = pipResolveOptions.VersionsByPriority;
        // The versions are passed in priority order, by default Version3X then Version2X unless
        // the analyzer set a single configured version.
        IPipCommandExecutor pipCommandExecutor = await _pipCommandExecutorFactory.Create(
            internalScope,
            pythonVersions);

        var path = Path.Combine(baseDirectory, relativeFilePath);
        // Resolution writes into _dependencyResolutionService as a side effect; nothing is
        // returned here.
        await _pipResolutionService.ResolveDependencies(
            _dependencyResolutionService,
            pipCommandExecutor,
            scope,
            path);

        return EndDependencyResolution();
    }

    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Direct);
        // Status starts as Success, so it stays Success unless the resolution service changes it
        // during the run.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
    }
}

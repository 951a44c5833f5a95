/*
 * Resolves pip dependencies for one manifest file through the resolution service registered as
 * SetupToolsResolution, and returns what the shared dependency resolution service collected. Each
 * call resets that service and sets the file, the module type and a success status. It then either
 * marks the file as not resolved by decision, when the options flag the file or partial results
 * are requested, or builds a pip command executor for the prioritized Python versions and lets the
 * resolution service fill in dependencies. Results are ended in the new or old tree format
 * according to the scan arguments. Because the service is an instance field, its state persists
 * between calls until the next reset.
 */
using Autofac.Features.Indexed;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.DependencyResolution;

namespace Peldera.SourceResolver.Pip;

internal sealed class PipSetupToolsDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IPipCommandExecutorFactory _pipCommandExecutorFactory;
    private readonly IPipResolutionService _pipResolutionService;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public PipSetupToolsDependencyResolver(IIndex<string, IPipResolutionService> pipResolutionServices,
        IDependencyResolutionService dependencyResolutionService,
        IPipCommandExecutorFactory pipCommandExecutorFactory,
        IScanArgumentsProvider scanArguments,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        // Takes the resolution service registered under the key "SetupToolsResolution" from the
        // keyed collection.
        _pipResolutionService = pipResolutionServices["SetupToolsResolution"];
        _dependencyResolutionService = dependencyResolutionService;
        _pipCommandExecutorFactory = pipCommandExecutorFactory;
        _scanArguments = scanArguments.GetScanArguments();
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // Runs Resolve inside a logging span and a per-manifest timing measurement.
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}",
            () => _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
                    Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
                "DependencyResolver",
                relativeFilePath,
                ResolvingModuleType.Pip.ToString(),
                false), "PipRequirementsDependencyResolver: old tree");
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        // Same as ResolveDependencies apart from the span label; the tree shape is chosen later by
        // EndDependencyResolution, not by which entry point is called.
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () => _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
                Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
            "DependencyResolver",
            relativeFilePath,
            ResolvingModuleType.Pip.ToString(),
            false), "PipRequirementsDependencyResolver: new tree");
    }

    private IEnumerable<DependencyResolutionResult> EndDependencyResolution()
    {
        // The tree shape follows the scan argument, and ToArray enumerates the results here,
        // before a later call resets the shared service.
        return (_scanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree()).ToArray();
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        // The child scope ends when Resolve returns; it is given to the executor factory, while
        // the resolution service receives the outer scope.
        using var internalScope = scope.StartNewScope("PipRequirementsDependencyResolver");
        // Runs before the skip check, so even a skipped file produces a result tagged with its
        // path and Pip; the success status is replaced below only on the skip path.
        SetupDependencyResolutionService(relativeFilePath);
        // Throws InvalidCastException if the caller passes options of another type.
        var pipResolveOptions = (PipResolveOptions)resolveOptions;
        // In partial-results mode this resolver does no work and reports the file as not resolved
        // by decision.
        if (pipResolveOptions.FileShouldNotBeResolved || _scanArguments.ShouldResolvePartialResults)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.WasNotResolvedByDecision);
            return EndDependencyResolution();
        }

        var pythonVersionsByHighestPriority = pipResolveOptions.VersionsByPriority;
        // The executor is created for the Python versions in the priority order supplied by the
        // options.
        var pipCommandExecutor = await _pipCommandExecutorFactory.Create(internalScope, pythonVersionsByHighestPriority);
        var filePath = Path.Combine(baseDirectory, relativeFilePath);

        await _pipResolutionService.ResolveDependencies(_dependencyResolutionService, pipCommandExecutor, scope, filePath);
        return EndDependencyResolution();
    }

    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Pip);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.SuccessFullyResolved);
    }
}

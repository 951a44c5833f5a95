/*
 * Resolves a requirements file by running pip through a command executor. It resets the dependency
 * resolution service, builds an executor for the file with the Python versions carried in the
 * resolve options, and passes both to the RequirementsResolution service. It then returns the
 * results collected by the dependency resolution service. Execution time is recorded per manifest
 * file under the "DependencyResolver" flow.
 */
using System.IO.Abstractions;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;
using Peldera.SourceResolver.Pip.DependencyResolution;

namespace Peldera.SourceResolver.Pip;

internal sealed class PipRequirementsDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IPipCommandExecutorFactory _pipCommandExecutorFactory;
    private readonly IPipResolutionService _pipResolutionService;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;

    public PipRequirementsDependencyResolver(IIndex<string, IPipResolutionService> pipResolutionServices, IDependencyResolutionService dependencyResolutionService,
       IPipCommandExecutorFactory pipCommandExecutorFactory, IExecutionTimeCollector executionTimeCollector, IFileSystem fileSystem)
    {
        // Takes the IPipResolutionService registered under the name "RequirementsResolution" in
        // PipRegistrarModule.
        _pipResolutionService = pipResolutionServices[nameof(RequirementsResolution)];
        _dependencyResolutionService = dependencyResolutionService;
        _pipCommandExecutorFactory = pipCommandExecutorFactory;
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(resolveOptions, baseDirectory, relativeFilePath),
            "DependencyResolver",
            relativeFilePath,
            nameof(PackageManagersDomain.Models.Source.Pip));
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        SetupDependencyResolutionService(relativeFilePath);
        // The cast requires PipResolveOptions; any other ResolveOptions type throws
        // InvalidCastException here.
        var versionByPriority = ((PipResolveOptions)resolveOptions).VersionsByPriority;
        // The executor is built for this single file, with Python versions in priority order.
        var pipCommandExecutor = await _pipCommandExecutorFactory.Create(baseDirectory, new[] { relativeFilePath }, versionByPriority);
        var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

        // Receives the full manifest path, while the dependency resolution service keeps the
        // relative path set during setup.
        await _pipResolutionService.ResolveDependencies(_dependencyResolutionService, pipCommandExecutor, baseDirectory, manifestFilePath);

        // Resolve has no catch, so failures from the factory or the resolution service propagate
        // to the caller.
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    /// <summary>
    /// Starts each resolution with Processing status for this relative file.
    /// </summary>
    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PipSource);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Processing);
    }
}

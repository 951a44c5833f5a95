/*
 * Resolves the pip dependencies of one requirements file. It prepares the shared dependency
 * resolution service, creates a pip command executor for the file's ordered Python version list,
 * and hands both to the pip service, which fills in the resolution service. The two public entry
 * points run the same preparation and install step. They differ only in which end method of the
 * resolution service turns the collected state into results. Because the service is a field that
 * is reset for each file, calls must run in order: reset and set up, then resolve, then end.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.Services;

namespace Peldera.SourceResolver.Pip;

internal sealed class PipDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IPipCommandExecutorFactory _pipCommandExecutorFactory;
    private readonly IPipService _pipService;

    public PipDependencyResolver(
        IDependencyResolutionService dependencyResolutionService,
        IPipCommandExecutorFactory pipCommandExecutorFactory,
        IPipService pipService)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _pipCommandExecutorFactory = pipCommandExecutorFactory;
        _pipService = pipService;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        await BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);

        return _dependencyResolutionService.EndDependencyResolutionOldTree().ToArray();
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        await BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);

        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private async Task BuildResolutionResult(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        // A nested scope named after this class is passed to the executor factory and is disposed
        // in the finally block, even when setup or installation throws.
        var internalScope = scope.StartNewScope(nameof(PipDependencyResolver));

        try
        {
            SetupDependencyResolutionService(relativeFilePath);
            // The options must be PipResolveOptions; any other type makes this cast throw
            // InvalidCastException before any pip command runs.
            var versionsByPriority = ((PipResolveOptions)resolveOptions).VersionsByPriority;
            var pipCommandExecutor = await _pipCommandExecutorFactory.Create(internalScope, versionsByPriority);
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // The pip service gets the absolute path, built by joining the base directory with the
            // relative path, and writes its findings into the resolution service.
            await _pipService.ResolveDependencies(pipCommandExecutor, _dependencyResolutionService, fullFilePath, scope);
        }
        finally
        {
            internalScope?.Dispose();
        }
    }

    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        // Resetting first keeps state from a previously resolved file out of this one, and the
        // status starts as Ok before any work is done.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Pip);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Ok);
    }
}

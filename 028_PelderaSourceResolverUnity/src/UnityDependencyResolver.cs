/*
 * Turns one Unity manifest or lock file into dependency-graph results by feeding nodes and
 * parent-child edges into the shared resolution service, then ending the resolution. Both public
 * entry points run the same Resolve inside a logging span and execution-time collector; only the
 * span label differs. With a lock file, the whole graph is built from packages-lock.json and
 * returned. Otherwise the manifest's direct packages are added first, and children read from each
 * transitive package.json are attached to them. A local dictionary shared by these steps lets a
 * package seen more than once map to one node.
 */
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
using Peldera.SourceResolver.Unity.DependencyResolution;

namespace Peldera.SourceResolver.Unity;

/// <summary> Resolves Unity dependencies from UPM manifest/lock files and builds dependency results. </summary>
public sealed class UnityDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _resolutionService;
    private readonly IUnityPackageManagerClient _client;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    /// <summary>
    /// Read once at construction, so ShouldUseNewTreeStructure is fixed for this resolver's
    /// lifetime, whichever public entry point is called.
    /// </summary>
    private readonly IScanArguments _scanArguments;

    /// <summary> Initializes a new instance of the <see cref="UnityDependencyResolver"/> class. </summary>
    public UnityDependencyResolver(
        IDependencyResolutionService resolutionService,
        IScanArgumentsProvider scanArgumentsProvider,
        IUnityPackageManagerClient client,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        _resolutionService = resolutionService;
        _client = client;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    /// <summary> Resolves dependencies for a single Unity manifest/lock file using the legacy tree structure. </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        return _logger.CaptureSpanAsync($"File: {relativeFilePath}",
            () => _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath), "DependencyResolver",
                relativeFilePath, ResolvingModuleType.Unity.ToString()), "UnityDependencyResolver: old tree");
    }

    /// <summary> Resolves dependencies for a single Unity manifest/lock file using the new tree structure. </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        return _logger.CaptureSpanAsync($"File: {relativeFilePath}",
            () => _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath), "DependencyResolver",
                relativeFilePath, ResolvingModuleType.Unity.ToString()), "UnityDependencyResolver: new tree");
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        // Any other options type resets the service and returns the ended result instead of
        // throwing.
        if (resolveOptions is not UnityResolveOptions unityResolveOptions)
        {
            _resolutionService.ResetDependencyResolution();
            _logger.Warning($"Invalid Unity resolve options for type: {resolveOptions.DependencyType}");
            return EndDependencyResolutionResult();
        }

        using var internalScope = scope.StartNewScope(nameof(UnityDependencyResolver));

        // The steps below share this map so that one key resolves to one node. The manifest path
        // keys it by Id.Name, while the lock path keys it by Id.ToString().
        var dependencies = new Dictionary<string, ResolvedDependencyV2>();

        // The analyzer always supplies a lock path, even when the file is absent, so HasLockFile
        // is what decides. The lock path returns on its own and skips the manifest and transitive
        // steps.
        if (unityResolveOptions is { HasLockFile: true, LockFile: not null })
        {
            return await ProcessLockFileContent(baseDirectory, relativeFilePath, unityResolveOptions, dependencies);
        }

        // Order matters: transitive package.json files find their parents by package name, so the
        // manifest's packages must already be in the map.
        await ProcessManifest(baseDirectory, relativeFilePath, dependencies);

        await ProcessTransitiveDependencies(baseDirectory, unityResolveOptions, dependencies);

        return EndDependencyResolutionResult();
    }

    private async Task ProcessManifest(string baseDirectory, string relativeFilePath,
        IDictionary<string, ResolvedDependencyV2> dependencies)
    {
        // PartialData is set before reading, so a missing manifest still leaves this status, with
        // no dependencies added.
        SetFileResolution(relativeFilePath, DependencyResolverStatus.PartialData);
        foreach (var (name, version) in await _client.Resolve(baseDirectory, relativeFilePath))
        {
            var packageDependency = new ResolvedDependencyV2(Guid.NewGuid(), name, version, true, false,
                ResolvingModuleType.Unity, false, false);
            // A repeated name overwrites the map entry, but every instance is still passed to
            // AddDependency.
            dependencies[packageDependency.Id.Name] = packageDependency;
            _resolutionService.AddDependency(packageDependency);
        }
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ProcessLockFileContent(string baseDirectory,
        string relativeFilePath, UnityResolveOptions unityResolveOptions,
        IDictionary<string, ResolvedDependencyV2> dependencies)
    {
        // Lock file resolution
        foreach (var (name, entry) in await _client.ResolveLock(baseDirectory, unityResolveOptions.LockFile!))
        {
            // Depth 0 in the lock file marks the project's direct packages; every deeper entry is
            // marked indirect.
            var parentDependency = new ResolvedDependencyV2(Guid.NewGuid(), name, entry.Version, entry.Depth == 0, false,
                ResolvingModuleType.Unity, false, false);
            // A later entry with the same key replaces the map entry, including a node created
            // below as an earlier parent's child.
            dependencies[parentDependency.Id.ToString()!] = parentDependency;
            _resolutionService.AddDependency(parentDependency);

            foreach (var (childDependencyName, childDependencyVersion) in entry.Dependencies)
            {
                var childDependency = new ResolvedDependencyV2(Guid.NewGuid(), childDependencyName,
                    childDependencyVersion, false, false, ResolvingModuleType.Unity, false,
                    false);

                // Reusing the node already in the map makes a package required by several parents
                // one shared child. A new child is stored so later parents reuse it.
                if (dependencies.TryGetValue(childDependency.Id.ToString()!, out var dependencyInGraph))
                {
                    childDependency = dependencyInGraph;
                }
                else
                {
                    dependencies[childDependency.Id.ToString()!] = childDependency;
                }

                _resolutionService.AddChildDependency(parentDependency, childDependency);
            }
        }

        // Ok is set only after every lock entry has been processed; the lock path never sets
        // PartialData.
        SetFileResolution(relativeFilePath, DependencyResolverStatus.Ok);

        return EndDependencyResolutionResult();
    }

    private async Task ProcessTransitiveDependencies(string baseDirectory,
        UnityResolveOptions unityResolveOptions,
        IDictionary<string, ResolvedDependencyV2> dependencies)
    {
        // Each path is relative to baseDirectory, and its parent folder name is taken as the
        // package name. For example, Packages/com.unity.2d.animation/package.json yields
        // com.unity.2d.animation, which must equal a manifest dependency key.
        foreach (var transitiveManifestPath in unityResolveOptions.TransitiveManifestPaths)
        {
            // the file is declared as package.json in the dependencies and it is lib path
            var packageDirectory = Path.GetFileName(Path.GetDirectoryName(transitiveManifestPath));
            var transitiveDataTask = _client.ResolveTransitive(baseDirectory, transitiveManifestPath);

            // A package.json whose folder name is not a manifest package adds no edges.
            if (dependencies.TryGetValue(packageDirectory!, out var parentDependency))
            {
                foreach (var (name, version) in await transitiveDataTask)
                {
                    // Children are matched by name only, so a package already present keeps its
                    // own version and flags; the transitive version is used only for a new node.
                    if (!dependencies.TryGetValue(name, out var childDependency))
                    {
                        childDependency = new ResolvedDependencyV2(Guid.NewGuid(), name, version, false, false,
                            ResolvingModuleType.Unity, false, false);
                        dependencies[name] = childDependency;
                    }

                    _resolutionService.AddChildDependency(parentDependency, childDependency);
                }
            }
        }
    }

    /// <summary>
    /// Sets the file, module type and status that the service attaches to the current results.
    /// </summary>
    private void SetFileResolution(string fileName, DependencyResolverStatus status)
    {
        _resolutionService.SetPackageManagerFile(fileName);
        _resolutionService.SetResolvingModuleType(ResolvingModuleType.Unity);
        _resolutionService.SetDependencyResolverStatus(status);
    }

    /// <summary>
    /// ToArray materializes the result now, inside the logging span and timing wrapper.
    /// </summary>
    private IEnumerable<DependencyResolutionResult> EndDependencyResolutionResult()
    {
        return _scanArguments.ShouldUseNewTreeStructure
            ? _resolutionService.EndDependencyResolution().ToArray()
            : _resolutionService.EndDependencyResolutionOldTree().ToArray();
    }
}

/*
 * Turns one Unity manifest into dependency results by feeding packages and parent-child links into
 * the shared IDependencyResolutionService and then ending that resolution. With a lock file, the
 * lock entries alone build the graph and the file is marked Full. Otherwise the manifest's
 * packages become direct dependencies marked Partial, and each package's own package.json adds
 * child links. A dictionary built per call lets repeated names reuse the same ResolvedDependencyV2
 * object. The service holds the in-progress state, and every path through Resolve ends by calling
 * EndDependencyResolution.
 */
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.Unity.DependencyResolution;
using Peldera.SourceResolver.Unity.DependencyResolution.Models;
using Peldera.SourceResolver.Unity.DependencyResolution.Models.LockFile;

namespace Peldera.SourceResolver.Unity;

public sealed class UnityDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IUnityPackageManagerClient _client;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;

    public UnityDependencyResolver(
        IDependencyResolutionService dependencyResolutionService,
        IUnityPackageManagerClient client,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IFileSystem fileSystem)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _client = client;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        // Timing is recorded per manifest file under the "DependencyResolver" flow with the
        // "Unity" label.
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
        {
            return Resolve(resolveOptions, baseDirectory, relativeFilePath);
        }, "DependencyResolver", relativeFilePath, "Unity");
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath)
    {
        // Options of another type produce no graph: after a warning, the service is reset and
        // whatever End returns is passed back.
        if (resolveOptions is not UnityResolveOptions unityResolveOptions)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _logger.Warning($"Invalid Unity resolve options for type: {resolveOptions.DependencyType}");
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        var dependencies = new Dictionary<string, ResolvedDependencyV2>();

        // Both the flag and the path are required; the analyzer passes a lock path even when the
        // file is absent, so HasLockFile is what tells the cases apart.
        if (unityResolveOptions is { HasLockFile: true, LockFile: not null })
        {
            return await ProcessLockFileContent(baseDirectory, relativeFilePath, unityResolveOptions, dependencies);
        }
        
        // The manifest must be processed first, because ProcessTransitiveDependencies finds each
        // package's parent by looking up the names ProcessManifest stored.
        await ProcessManifest(baseDirectory, relativeFilePath, dependencies);
        await ProcessTransitiveDependencies(baseDirectory, unityResolveOptions, dependencies); 

        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private async Task ProcessManifest(string baseDirectory, string relativeFilePath, IDictionary<string, ResolvedDependencyV2> dependencies)
    {
        // Without a lock file the result is marked Partial; the lock path marks it Full.
        SetFileResolution(relativeFilePath, DependencyResolverStatus.Partial);

        var dependenciesModel = await _client.Resolve(baseDirectory, relativeFilePath);

        foreach ((var name, var version) in dependenciesModel)
        {
            // Every manifest entry is direct (third argument true) and carries the raw version
            // string from the manifest.
            var dependencyV2 = new ResolvedDependencyV2(Guid.NewGuid(), name, version, true, false, ResolvingModuleType.PackageJson);
            // Keyed by plain name, which is what ProcessTransitiveDependencies looks up using a
            // package.json's folder name.
            dependencies[dependencyV2.Id.Name] = dependencyV2;
            _dependencyResolutionService.AddDependency(dependencyV2);
        }
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ProcessLockFileContent(
        string baseDirectory, 
        string relativeFilePath,
        UnityResolveOptions unityResolveOptions, 
        IDictionary<string, ResolvedDependencyV2> dependencies)
    {
        // LockFile is non-null here because Resolve checked it before calling.
        var lockDependencies = await _client.ResolveLock(baseDirectory, unityResolveOptions.LockFile!);

        foreach ((var name, var lockDependency) in lockDependencies)
        {
            // Depth 0 in the lock file marks a direct dependency; deeper entries are added as
            // indirect.
            var rootDependencyV2 = new ResolvedDependencyV2(Guid.NewGuid(), name, lockDependency.Version, lockDependency.Depth == 0, false,
                ResolvingModuleType.PackageJson);
            // Keyed by the Id's string form, the same key the child lookup below uses.
            dependencies[rootDependencyV2.Id.ToString()] = rootDependencyV2;
            _dependencyResolutionService.AddDependency(rootDependencyV2);

            foreach ((var childName, var childVersion) in lockDependency.Dependencies)
            {
                var childDependencyV2 = new ResolvedDependencyV2(Guid.NewGuid(), childName, childVersion, 
                    false, false, ResolvingModuleType.PackageJson);

                // A child already seen under the same key, as a lock entry or an earlier child, is
                // linked by its stored object instead of the fresh one.
                if (dependencies.TryGetValue(childDependencyV2.Id.ToString(), out var dependencyV2))
                {
                    childDependencyV2 = dependencyV2;
                }

                dependencies[childDependencyV2.Id.ToString()] = childDependencyV2;
                
                // Children are only linked, not passed to AddDependency; a child that is itself a
                // lock entry gets AddDependency when its own entry is visited.
                _dependencyResolutionService.AddChildDependency(rootDependencyV2, childDependencyV2);
            }
        }        
        SetFileResolution(relativeFilePath, DependencyResolverStatus.Full);
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private async Task ProcessTransitiveDependencies(string baseDirectory, UnityResolveOptions unityResolveOptions,
        IDictionary<string, ResolvedDependencyV2> dependencies)
    {
        foreach (var transitiveManifestPath in unityResolveOptions.TransitiveManifestPaths)
        {
            // The package name is the folder holding package.json, so
            // "Packages/com.foo/package.json" gives "com.foo".
            var packageName = _fileSystem.Path.GetFileName(_fileSystem.Path.GetDirectoryName(transitiveManifestPath)!);
            var transitiveDependencies = _client.ResolveTransitive(baseDirectory, transitiveManifestPath);
            
            // A package.json whose folder name matches no stored dependency contributes nothing.
            if (dependencies.TryGetValue(packageName, out var manifestDependency))
            {
                foreach ((var name, var version) in await transitiveDependencies)
                {
                    // A known name is linked as a child with its existing object; an unknown name
                    // gets a new indirect dependency.
                    if (dependencies.TryGetValue(name, out var packageDependency))
                    {
                        _dependencyResolutionService.AddChildDependency(manifestDependency, packageDependency);
                    }
                    else
                    {
                        var transitiveDependencyV2 = new ResolvedDependencyV2(Guid.NewGuid(), name,
                            version,
                            false, false, ResolvingModuleType.PackageJson);

                        // Storing it lets later package.json files that list this name reuse the
                        // object, and lets a later package.json in a folder of this name attach
                        // children to it. The result therefore depends on the order of
                        // TransitiveManifestPaths.
                        dependencies[name] = transitiveDependencyV2;
                        _dependencyResolutionService.AddChildDependency(manifestDependency, transitiveDependencyV2);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tells the service which file, module type and completeness the current resolution belongs
    /// to.
    /// </summary>
    private void SetFileResolution(string fileName, DependencyResolverStatus status)
    {
        _dependencyResolutionService.SetPackageManagerFile(fileName);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PackageJson);
        _dependencyResolutionService.SetDependencyResolverStatus(status);
    }
}

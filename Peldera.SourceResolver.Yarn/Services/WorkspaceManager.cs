/*
 * Resolves the dependencies of one workspace package.json against an already parsed yarn.lock.
 * Each dependencies and devDependencies entry becomes a lock key and is looked up. Packages that
 * failed to install are then appended, and both lists go to the resolution service, which builds
 * the result. Any exception gives back a failed, emptied result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Yarn.Services;

public sealed class WorkspaceManager : IWorkspaceManager
{
    private readonly IExtendedLogger _logger;

    public WorkspaceManager(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public DependencyResolutionResult GetWorkspaceDependencies(
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<string, DependencyProvider.YarnPackageLockDependency> yarnLock,
        string workspaceFilePath,
        string workspaceContent,
        IEnumerable<MissingPackage>? failedToInstall = null)
    {
        try
        {
            var manifestFile = JsonConvert.DeserializeObject<PackageJsonDto>(workspaceContent);

            // Entries with no matching lock key come back null and are dropped here; a manifest
            // without the section gives an empty list.
            var dependencies = manifestFile?.Dependencies?
                .Select(d => ResolvedDependency(d, yarnLock))
                .Where(d => d is not null)
                .ToList() ?? [];

            var devDependencies = manifestFile?.DevDependencies?
                .Select(d => ResolvedDependency(d, yarnLock))
                .Where(d => d is not null)
                .ToList() ?? [];

            // Failed installs skip the lock lookup and are added with their own name and version,
            // into the list chosen by IsDev.
            if (failedToInstall is not null)
            {
                AddMissingPackages(failedToInstall, dependencies, devDependencies);
            }

            var collectedDependencies = dependencyResolutionService.EndDependencyResolution(dependencies, devDependencies);
            collectedDependencies.PackageManagerFile = workspaceFilePath;

            return collectedDependencies;
        }
        catch (Exception ex)
        {
            _logger.Warning($"Fail to get workspace dependencies for: {workspaceFilePath}", ex);

            // On failure the result still comes from the service, but it is emptied and marked
            // Failed with a message, so the caller always gets a result for this workspace path.
            var dependenciesResult = dependencyResolutionService.EndDependencyResolution(null, null);
            dependenciesResult.RemoveAllDependencies();
            dependenciesResult.PackageManagerFile = workspaceFilePath;
            dependenciesResult.Message = "Fail to get workspace dependencies";
            dependenciesResult.DependencyResolverStatus = PackageManagersDomain.DependencyResolverStatus.Failed;
            return dependenciesResult;
        }
    }

    private static void AddMissingPackages(IEnumerable<MissingPackage> failedToInstall, ICollection<ResolvedDependencyId?> dependencies, ICollection<ResolvedDependencyId?> devDependencies)
    {
        foreach (var package in failedToInstall)
        {
            if (package.IsDev)
            {
                devDependencies.Add(new ResolvedDependencyId(package.Name, package.Version));
            }
            else
            {
                dependencies.Add(new ResolvedDependencyId(package.Name, package.Version));
            }
        }
    }

    /// <summary>
    /// Builds the lock key as name@range, e.g. "lodash": "^4.17.0" gives "lodash@^4.17.0"; a hit
    /// returns the name with the lock's pinned version such as 4.17.21, and a miss returns null.
    /// The match is exact, so a range written differently from the lock key is not found.
    /// </summary>
    private ResolvedDependencyId? ResolvedDependency(KeyValuePair<string, string> dependency,
        IDictionary<string, DependencyProvider.YarnPackageLockDependency> yarnLock)
    {
        var (name, version) = dependency;
        var key = $"{name}@{version}";
        if (!yarnLock.TryGetValue(key, out var yarnLockDependency))
        {
            return null;
        }

        return new ResolvedDependencyId(name, yarnLockDependency.Version);
    }
}

/*
 * Resolves the dependencies of one project file by having the NuGet service produce a lock file,
 * then turning each framework's entries into resolved dependencies held on the shared resolution
 * service. Resolve seeds that service with file, module type and status. It collects every direct
 * and transitive entry into one map keyed by name and version, merging repeats across frameworks.
 * It then adds each entry to the service and links it to the children found in the map. Failures
 * during resolution become a status and message rather than being thrown, and the result is read
 * back from the service in new-tree or old-tree form.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Nuget.NugetTargetFramework;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly INugetTargetFrameworkStandardizer _nugetTargetFrameworkStandardizer;
    private readonly INugetService _nugetService;
    private readonly IExtendedLogger _logger;

    public NugetDependencyResolver(INugetService nugetService,
        IDependencyResolutionService dependencyResolutionService,
        INugetTargetFrameworkStandardizer nugetTargetFrameworkStandardizer,
        IExtendedLogger logger
        )
    {
        _nugetService = nugetService;
        _dependencyResolutionService = dependencyResolutionService;
        _nugetTargetFrameworkStandardizer = nugetTargetFrameworkStandardizer;
        _logger = logger;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // Old-tree entry point: Resolve runs with useNewTree left false, so the result comes from
        // EndDependencyResolutionOldTree.
        return Resolve(scope, resolveOptions, baseDirectory, relativeFilePath);
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions, string baseDirectory,
        string relativeFilePath)
    {
        // Same resolution, but the result is built by EndDependencyResolution, the new tree form.
        return Resolve(scope, resolveOptions, baseDirectory, relativeFilePath,
            true);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath,
        bool useNewTree = false)
    {
        // Blank or null paths throw here, before any state on the shared service is touched.
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        using IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(NugetDependencyResolver));

        // The service accumulates file, status, message and dependencies for a single resolution;
        // clearing it first keeps entries from a previous file out of this result.
        _dependencyResolutionService.ResetDependencyResolution();
        var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.NugetProject);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InProgress);
        // Without the command line tool the result is ended at once with status InProgress,
        // honouring the old-tree flag.
        if (await _nugetService.IsUnableToResolveThroughCli())
        {
            _logger.Error("Nuget package manager is not installed");
            return EndDependencyResolution(useNewTree);
        }

        try
        {
            string nugetConfigFullPath = null;
            if (resolveOptions is NugetResolveOptions nugetResolveOptions)
            {
                // Only NuGet-specific options carry a config path; an empty Maybe or any other
                // options type leaves null, which is passed on to the service as is.
                nugetConfigFullPath = nugetResolveOptions.NugetConfigFullPath.HasValue
                    ? nugetResolveOptions.NugetConfigFullPath.Value
                    : null;
            }

            // The service returns a Maybe of the lock file; anything it throws lands in the catch
            // blocks below.
            var projectLockFile = await _nugetService.ResolveDependencies(fullFilePath, internalScope, nugetConfigFullPath);
            // If the Maybe has no value, nothing is added below and the status stays Resolving.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Resolving);

            // Keyed by "name:version", so a package resolved under several frameworks is stored
            // once, with its frameworks and children merged.
            var allDependencies =
                new Dictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)>();

            if (projectLockFile.HasValue)
            {
                var projectLockFileValue = projectLockFile.Value;
                if (projectLockFileValue?.TargetFrameWorks != null)
                {
                    foreach (var (targetFramework, dependencies) in projectLockFileValue.TargetFrameWorks)
                    {
                        internalScope.AddDiagnosticStringValue("targetFramework", targetFramework);
                        // Entries of any other type are skipped here and so are never linked as a
                        // child, though a kept parent may still list them in its Children.
                        foreach (var (dependencyName, lockFileDependency) in dependencies
                                     .Where(s => IsSupportedDependencyType(s.Value.Type)))
                        {
                            AddAllResolvedDependencies(allDependencies, dependencyName, lockFileDependency,
                                dependencies, targetFramework);
                        }
                    }

                    //value.Item2 contains only names. We need to create the relationship between results,
                    // so that we can set a reference between the resolved dependencies.
                    CreateRelationshipBetweenResolvedDependencies(allDependencies);

                    // The lock file's own status replaces Resolving; it is set only when
                    // frameworks were present.
                    _dependencyResolutionService.SetDependencyResolverStatus(projectLockFileValue
                        .DependencyResolverStatus);
                }
                else
                {
                    _logger.Warning(
                        "Lock file contains no target frameworks. Probably the project does not contain dependencies");
                }
            }
        }
        catch (PackageManagerException packageManagerException)
        {
            // Package-manager failures supply their own status, while any other exception below
            // ends as Failed; both record a message for the result.
            packageManagerException.Log(_logger);
            _dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);
            _dependencyResolutionService.SetMessage($"Nuget package manager failed - {packageManagerException.Message}");
        }
        catch (Exception e)
        {
            _logger.Error(
                $"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(NugetDependencyResolver)}",
                e);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            _dependencyResolutionService.SetMessage($"NugetDependencyResolver failed - {e.Message}");
        }

        return EndDependencyResolution(useNewTree);
    }

    /// <summary>
    /// ToArray reads the service's result at once instead of returning a lazy sequence.
    /// </summary>
    private IEnumerable<DependencyResolutionResult> EndDependencyResolution(bool useNewTree)
    {
        return (useNewTree
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree()).ToArray();
    }

    /// <summary>
    /// Direct and Transitive are kept; every other NugetDependencyType value is dropped before
    /// entries are built.
    /// </summary>
    private static bool IsSupportedDependencyType(NugetDependencyType dependencyType)
    {
        return dependencyType is NugetDependencyType.Direct or NugetDependencyType.Transitive;
    }

    private void CreateRelationshipBetweenResolvedDependencies(
        IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies)
    {
        // Each stored dependency is added to the service and then linked to those of its children
        // that are themselves stored entries, looked up by the child's string form against the
        // "name:version" keys.
        foreach ((string _, (ResolvedDependencyId _, ResolvedDependencyV2 dependency)) in allDependencies)
        {
            List<ChildDependencyId> children = dependency.Children;
            _dependencyResolutionService.AddDependency(dependency);
            foreach (ChildDependencyId child in children)
            {
                // TryGetValue leaves a default tuple on a miss, so the null check below is what
                // skips children with no stored entry.
                allDependencies.TryGetValue(child.ToString(), out (ResolvedDependencyId, ResolvedDependencyV2) value);
                if (value.Item1 != null && value.Item2 != null)
                {
                    _dependencyResolutionService.AddChildDependency(dependency, value.Item2);
                }
            }
        }
    }
    
    private void AddAllResolvedDependencies(IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies,
        string dependencyName,
        ProjectLockFileDependency lockFileDependency,
        Dictionary<string, ProjectLockFileDependency> projectLockFileDependencies,
        string targetFramework)
    {
        // For example, package Foo at version 1.2.0 gives the key "Foo:1.2.0", shared by every
        // framework in which that version appears.
        var key = $"{dependencyName}:{lockFileDependency.Version}";

        // A fresh Guid is made each call; when the key already exists this object only contributes
        // its children and is then dropped, so the first framework's Id and Direct flag are kept.
        var resolvedDependency = ResolvedDependencyCreator.CreateNuget(
            Guid.NewGuid(),
            dependencyName,
            lockFileDependency.Version,
            lockFileDependency.Type == NugetDependencyType.Direct,
            new HashSet<string> { _nugetTargetFrameworkStandardizer.GetStandard(targetFramework) });
        // Only the name of each listed dependency is used; the child's version comes from the same
        // framework's own entry, matched case-insensitively, and a null list gives no children.
        foreach ((string name, string _) in lockFileDependency.Dependencies.EmptyIfNull())
        {
            ProjectLockFileDependency childDependency =
                projectLockFileDependencies.FirstOrDefault(fileDependencies =>
                    fileDependencies.Key.EqualsIgnoreCase(name)).Value;
            // A child missing from the framework's entries is skipped; the entry itself is still
            // stored or merged for this framework.
            if (childDependency == null)
            {
                continue;
            }

            resolvedDependency.Children.Add(new ChildDependencyId(name, childDependency.Version));
        }

        // First sighting of this name and version: store it as built, with one framework.
        if (!allDependencies.ContainsKey(key))
        {
            allDependencies[key] = (resolvedDependency.Id, resolvedDependency);
            return;
        }

        // Repeat sighting, e.g. Foo:1.2.0 seen first for one framework and then another: the
        // stored entry gains the second standardized framework plus any children not already in
        // its list.
        var existingDependency = allDependencies[key].Item2;

        existingDependency.TargetFrameworks.Add(
            _nugetTargetFrameworkStandardizer.GetStandard(targetFramework));
        existingDependency.Children.AddRange(resolvedDependency.Children.Except(
            existingDependency.Children));
    }
}

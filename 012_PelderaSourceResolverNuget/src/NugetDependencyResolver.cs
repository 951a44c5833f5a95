/*
 * Resolves the NuGet dependencies of one project file and records them in a shared dependency
 * resolution service, then returns that service's final results. Both public entry points run the
 * same Resolve inside a logging span and an execution-time measurement, and differ only in which
 * result shape the service ends with. Resolve resets the service, checks that the NuGet CLI can be
 * used, optionally cleans config sources, and asks the NuGet service for lock data. It then
 * gathers each target framework's dependencies into one map keyed by name and version, links
 * parents to children, and reports project references missing from that map as potential private
 * packages. Failures inside the resolution become a status and message on the service instead of
 * exceptions.
 */
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.NugetSourceManagement;
using Peldera.SourceResolver.Nuget.NugetTargetFramework;
using Peldera.SourceResolver.Nuget.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Package = Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.Package;
using static Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.DependencyResolutionResultExtensions;
using Peldera.SourceResolver.Nuget.Parsers;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetDependencyResolver : IDependencyResolver
{
    private readonly INugetTargetFrameworkStandardizer _nugetTargetFrameworkStandardizer;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly bool _shouldResolvePartialResults;
    private readonly ISourceCleaner _sourceCleaner;
    private readonly INugetService _nugetService;
    private readonly ICsprojParser _csprojParser;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public NugetDependencyResolver(INugetTargetFrameworkStandardizer nugetTargetFrameworkStandardizer,
        IDependencyResolutionService dependencyResolutionService,
        IScanArgumentsProvider scanArgumentsProvider,
        ISourceCleaner sourceCleaner,
        INugetService nugetService,
        ICsprojParser csprojParser,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector)
    {
        _logger = logger;
        _csprojParser = csprojParser;
        _nugetService = nugetService;
        _sourceCleaner = sourceCleaner;
        _dependencyResolutionService = dependencyResolutionService;
        _nugetTargetFrameworkStandardizer = nugetTargetFrameworkStandardizer;
        // The partial-results flag is read once here, so later changes to the scan arguments do
        // not affect this instance.
        _shouldResolvePartialResults = scanArgumentsProvider.GetScanArguments().ShouldResolvePartialResults;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // Produces the old tree shape; the span name and flow label let timings be attributed per
        // manifest file.
        return await _logger.CaptureSpanAsync(
            $"File: {relativeFilePath}", () => _executionTimeCollector
                .CollectExecutionTimeForManifestFileByFlowAsync(
                    () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath, useNewTree: false), nameof(DependencyResolver),
                    relativeFilePath, ResolvingModuleType.NugetResolver.ToString()),
            "NugetDependencyResolver: old tree");
    }

    /// <summary>
    /// Same flow as ResolveDependencies but ends with the new tree shape; note the different
    /// parameter order.
    /// </summary>
    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        return await _logger.CaptureSpanAsync(
            $"File: {relativeFilePath}", () => _executionTimeCollector
                .CollectExecutionTimeForManifestFileByFlowAsync(
                    () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath, useNewTree: true), nameof(DependencyResolver),
                    relativeFilePath, ResolvingModuleType.NugetResolver.ToString()),
            "NugetDependencyResolver: new tree");
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath,
        bool useNewTree = false)
    {
        // These checks run before any try block, so an empty path is thrown to the caller rather
        // than recorded as a status.
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        var nugetScope = scope.StartNewScope(nameof(NugetDependencyResolver));

        try
        {
            // Clears state left by a previous file, since the service is shared across calls.
            _dependencyResolutionService.ResetDependencyResolution();

            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.NugetResolver);
            // Unsupported is set first so that an early return reports it; it is raised to
            // Supported only after the lock data call returns, and later replaced by the lock
            // file's own status.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unsupported);

            // When the CLI is unusable the result carries no dependencies and the Unsupported
            // status.
            if (await _nugetService.IsUnableToResolveThroughCli(baseDirectory))
            {
                _logger.Error("Nuget package manager is not installed");
                return EndDependencyResolution(useNewTree);
            }

            try
            {
                string? configFile = null;
                if (resolveOptions is NugetResolveOptions nugetResolveOptions)
                {
                    // configFile stays null for non-NuGet options or when no config path is set;
                    // the ! at the later call only silences the nullable warning, so null is still
                    // passed on.
                    configFile = nugetResolveOptions.NugetConfigFullPath.HasValue ? nugetResolveOptions.NugetConfigFullPath.Value : null;
                    if (_shouldResolvePartialResults)
                    {
                        // Source cleaning runs only when partial results are requested.
                        await _sourceCleaner.CleanNugetConfigSources(configFile);
                    }
                }

                var projectLockFile = await _nugetService.ResolveDependencies(fullFilePath, nugetScope, configFile!);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Supported);
                
                Dictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies = new();

                // An empty result leaves the status at Supported with no dependencies added.
                if (projectLockFile.HasValue)
                {
                    var lockFile = projectLockFile.Value;
                    if (lockFile?.TargetFrameWorks is not null)
                    {
                        foreach (var (targetFramework, projectLockFileDependencies) in lockFile.TargetFrameWorks)
                        {
                            nugetScope.AddDiagnosticStringValue("targetFramework", targetFramework);

                            // Only Direct and Transitive entries become dependencies; entries of
                            // other types can still be named as children, but they are dropped
                            // when relationships are built because they have no map entry.
                            foreach (var (dependencyName, lockFileDependency) in projectLockFileDependencies.Where(s => IsSupportedDependencyType(s.Value.Type)))
                            {
                                AddAllResolvedDependencies(
                                    allDependencies,
                                    dependencyName,
                                    lockFileDependency,
                                    projectLockFileDependencies,
                                    targetFramework);
                            }
                        }

                        // Runs after every framework is gathered, because a child may only appear
                        // in the map once a later framework or entry has been processed.
                        CreateRelationshipBetweenResolvedDependencies(allDependencies);
                        // The name:version keys let declared project references be compared
                        // against what the lock data actually resolved.
                        await AddPotentialPrivatePackages(allDependencies.Keys.ToHashSet(), fullFilePath);
                        _dependencyResolutionService.SetDependencyResolverStatus(lockFile.DependencyResolverStatus);
                    }
                    else
                    {
                        _logger.Warning("Lock file contains no target frameworks. Probably the project does not contain dependencies");
                    }
                }
                
            }
            catch (PackageManagerException e)
            {
                e.Log(_logger);
                _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
                _dependencyResolutionService.SetMessage($"Nuget package manager failed - {e.Message}");
            }
            catch (Exception e)
            {
                _logger.Warning($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(NugetDependencyResolver)}", e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnknownError);
                _dependencyResolutionService.SetMessage($"NugetDependencyResolver failed - {e.Message}");
            }

            // Results are returned even after a caught failure, so callers receive the status and
            // message rather than an exception.
            return EndDependencyResolution(useNewTree);
        }
        finally
        {
            nugetScope?.Dispose();
        }
    }

    private IEnumerable<DependencyResolutionResult> EndDependencyResolution(bool useNewTree)
    {
        // ToArray evaluates any deferred sequence from the service here, before the finally block
        // disposes the scope and before a later call resets the service.
        return (useNewTree
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree()
        ).ToArray();
    }

    private static bool IsSupportedDependencyType(NugetDependencyType dependencyType)
    {
        // Example: a Direct or Transitive entry passes; any other type returns false and is
        // skipped.
        return dependencyType is NugetDependencyType.Direct or NugetDependencyType.Transitive;
    }

    private void CreateRelationshipBetweenResolvedDependencies(
        IDictionary<string, (ResolvedDependencyId?, ResolvedDependencyV2?)> allDependencies)
    {
        foreach (var x in allDependencies)
        {
            var dependencyV2 = x.Value.Item2;
            // Every map value is filled by AddAllResolvedDependencies with a non-null dependency,
            // so the ! holds.
            var children = dependencyV2!.Children;
            _dependencyResolutionService.AddDependency(dependencyV2);
            foreach (var child in children)
            {
                // On a miss TryGetValue leaves the tuple at its default of two nulls, which the
                // check below skips. The lookup relies on the child id's string form matching the
                // name:version keys.
                allDependencies.TryGetValue(child.ToString(), out (ResolvedDependencyId?, ResolvedDependencyV2?) tuple);
                if (tuple.Item1 is not null && tuple.Item2 is not null)
                {
                    _dependencyResolutionService.AddChildDependency(dependencyV2, tuple.Item2);
                }
            }
        }
    }

    private void AddAllResolvedDependencies(
        IDictionary<string, (ResolvedDependencyId?, ResolvedDependencyV2?)> allDependencies,
        string dependencyName,
        ProjectLockFileDependency lockFileDependency,
        Dictionary<string, ProjectLockFileDependency> projectLockFileDependencies,
        string targetFramework
    )
    {
        // Example: package Foo at version 1.2.0 gets the key "Foo:1.2.0", so the same package and
        // version under several frameworks share one entry.
        var key = $"{dependencyName}:{lockFileDependency.Version}";

        // A fresh Guid is made on every call, but it is kept only when the key is new; on a merge
        // this object is used just for its children.
        var resolvedDependency = ResolvedDependencyCreator.CreateNuget(Guid.NewGuid(),
            dependencyName,
            lockFileDependency.Version,
            lockFileDependency.Type == NugetDependencyType.Direct,
            new HashSet<string>(){_nugetTargetFrameworkStandardizer.GetStandard(targetFramework)});

        foreach (var (name, version) in lockFileDependency.Dependencies.EmptyIfNull())
        {
            // The child's version is taken from the locked entry found by a case-insensitive name
            // match in the same framework, not from the declared range. Example: Foo depends on
            // Bar, and the framework locks Bar at 2.1.0, so the child becomes Bar 2.1.0. A name
            // with no locked entry is skipped.
            var referenceLockFileDependency = projectLockFileDependencies.FirstOrDefault(fileDependencies =>
                fileDependencies.Key.EqualsIgnoreCase(name)).Value;
            if (referenceLockFileDependency is null)
            {
                continue;
            }

            resolvedDependency.Children.Add(new ChildDependencyId(name, referenceLockFileDependency.Version));
        }

        if (!allDependencies.ContainsKey(key))
        {
            allDependencies[key] = (resolvedDependency.Id, resolvedDependency);
        }
        else
        {
            // Merging: Foo:1.2.0 seen under two frameworks keeps the first object, gains the
            // second standardized framework, and appends only the children it did not already
            // have.
            var existingDependency = allDependencies[key].Item2!;
            existingDependency.TargetFrameworks.Add(_nugetTargetFrameworkStandardizer.GetStandard(targetFramework));
            existingDependency.Children.AddRange(resolvedDependency.Children.Except(existingDependency.Children));
        }
    }

    private async Task AddPotentialPrivatePackages(IReadOnlySet<string> allDependenciesKeys, string csProjPath)
    {
        // A reference counts as potentially private when its string form matches no resolved
        // name:version key, compared case-insensitively. Example: a reference whose key is absent
        // from the resolved map is passed to the service.
        var potentialPrivatePackages = (await _csprojParser.GetPackageReferences(csProjPath))
            .Where(reference => !allDependenciesKeys.Contains(reference.ToString(), StringComparer.InvariantCultureIgnoreCase))
            .ToList();

        _dependencyResolutionService.AddPotentialPrivatePackage(potentialPrivatePackages);
    }
}

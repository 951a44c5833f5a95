/*
 * Resolves one CocoaPods Podfile into dependency results for the shared resolution service, timing
 * the whole run. It first checks that the options are CocoaPods options, then resets and tags the
 * service. A Podfile.lock entry is reported as having no dependencies. For a Podfile, it checks
 * that CocoaPods is installed, then finds or generates the lock file, parses it, and adds each pod
 * and its parent-child links before ending resolution. Errors while finding, generating or parsing
 * are logged and stored as RuntimeError. A missing CocoaPods installation throws
 * PrerequisiteException.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CocoaPods.CommandExecutor;
using Peldera.SourceResolver.CocoaPods.Parser;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ICocoaPodsCommandExecutor _cocoaPodsCommandExecutor;
    private readonly IPodfileLockParser _podfileLockParser;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;
        
    public CocoaPodsDependencyResolver(IDependencyResolutionService dependencyResolutionService, 
                                       ICocoaPodsCommandExecutor cocoaPodsCommandExecutor,
                                       IPodfileLockParser podfileLockParser,
                                       IExtendedLogger logger,
                                       IExecutionTimeCollector executionTimeCollector,
                                       IFileSystem fileSystem)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _cocoaPodsCommandExecutor = cocoaPodsCommandExecutor;
        _podfileLockParser = podfileLockParser;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
    }
    
    /// <summary>
    /// Wraps Resolve in execution-time collection, tagged with the flow name "DependencyResolver",
    /// the relative manifest path and "CocoaPods".
    /// </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        return _executionTimeCollector
            .CollectExecutionTimeForManifestFileByFlowAsync(() => Resolve(resolveOptions, baseDirectory, relativeFilePath),
                                                            "DependencyResolver", relativeFilePath, "CocoaPods");
    }
    
    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        // Options from another package manager leave the resolution service untouched and yield a
        // fresh, empty DependencyResolutionResult.
        if (resolveOptions is not CocoaPodsResolveOptions options || resolveOptions.DependencyType != DependencyType.CocoaPods)
        {
            _logger.Debug("This project should not be resolved by CocoaPods");
            return new DependencyResolutionResult().ToArray();
        }

        // The service keeps state between files, so it must be reset and tagged with this file
        // before any status or dependency is recorded.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.CocoaPodsDependencyResolver);
        
        // The options analyzer also creates entries for Podfile.lock paths. They end here as
        // NoDependenciesFound, so only the Podfile next to them drives resolution.
        if (ShouldIgnoreFile(relativeFilePath))
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NoDependenciesFound);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        // A missing CocoaPods throws PrerequisiteException out of Resolve, so
        // EndDependencyResolution is not reached on that path.
        await CheckIfAvailable();
        await GetResults(baseDirectory, relativeFilePath, options);
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    /// <summary>
    /// Only the file name is compared, case-insensitively, so a lock file in any subdirectory is
    /// matched.
    /// </summary>
    private bool ShouldIgnoreFile(string fullFilePath)
    {
        return _fileSystem.Path.GetFileName(fullFilePath).EqualsIgnoreCase(Constants.LockFileName);
    }

    private async Task GetResults(string baseDirectory, string relativeFilePath, CocoaPodsResolveOptions resolveOptions)
    {
        // Stays empty if generation throws; the status is then already RuntimeError and parsing is
        // skipped.
        var podfileLockPath = string.Empty;
        try
        {
            podfileLockPath = await GeneratePodfile(baseDirectory, relativeFilePath, resolveOptions);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex.Message, ex);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.RuntimeError);
            _dependencyResolutionService.SetMessage("CocoaPodsDependencyResolver failed - " + ex.Message);
        }
            
        if (!string.IsNullOrEmpty(podfileLockPath))
        {
            PopulateDependencyResolutionService(podfileLockPath);
        }
    }

    /// <summary>
    /// Returns the lock file path to parse. With no LockFile in the options, CocoaPods generates
    /// one in the manifest's directory, for example base "/repo" with "ios/Podfile" gives
    /// "/repo/ios/Podfile.lock". Otherwise LockFile is combined with baseDirectory; because
    /// Path.Combine keeps a rooted second path, the full path the analyzer supplies is used as is.
    /// </summary>
    private async Task<string> GeneratePodfile(string baseDirectory, string relativeFilePath, CocoaPodsResolveOptions resolveOptions)
    {
        // GetDirectoryName can return null, and then the manifest directory falls back to
        // baseDirectory itself.
        var manifestFileDirectory = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(relativeFilePath) ?? string.Empty);
        string podfileLockPath;
        if (string.IsNullOrEmpty(resolveOptions.LockFile))
        {
            // In case the lock file is empty, we will generate it
            await _cocoaPodsCommandExecutor.GeneratePodfileLock(manifestFileDirectory);
            podfileLockPath = _fileSystem.Path.Combine(manifestFileDirectory,Constants.LockFileName);
        }
        else
        {
            // We will use existing lock file
            podfileLockPath = _fileSystem.Path.Combine(baseDirectory, resolveOptions.LockFile);
        }
        return podfileLockPath;
    }

    private async Task CheckIfAvailable()
    {
        if (!await _cocoaPodsCommandExecutor.IsCocoaPodsAvailable())
        {
            throw new PrerequisiteException("CocoaPods is not available", ResolvingModuleType.CocoaPodsDependencyResolver, DependencyResolverStatus.PrerequisiteFailed);
        }
    }

    /// <summary>
    /// Status becomes Ok only when reading, parsing and adding all succeed. Any exception is logged
    /// and recorded as RuntimeError, with its message.
    /// </summary>
    private void PopulateDependencyResolutionService(string podfileLockPath)
    {
        try
        {
            var podfileLockContent = _fileSystem.ReadFile(podfileLockPath, _logger);

            var resolvedDependencies = _podfileLockParser.ParsePodfileLock(podfileLockContent);
            AddDependenciesToResolutionService(resolvedDependencies);

            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Ok);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex.Message, ex);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.RuntimeError);
            _dependencyResolutionService.SetMessage("CocoaPodsDependencyResolver failed - " + ex.Message);
        }
    }

    /// <summary>
    /// Adds every parsed pod, then links it to each child whose name is a key in the same
    /// dictionary. Keys use the parser's "pod:subspec" form, so child names match keys directly.
    /// Children not found are skipped without notice.
    /// </summary>
    private void AddDependenciesToResolutionService(IDictionary<string, ResolvedDependencyV2> resolvedDependencies)
    {
        foreach (var (_, resolvedDependency) in resolvedDependencies)
        {
            var childrenDependencies = resolvedDependency.Children;
            _dependencyResolutionService.AddDependency(resolvedDependency);

            childrenDependencies.ForEach(i =>
            {
                resolvedDependencies.TryGetValue(i.Name, out var childDependency);
                if (childDependency != null)
                {
                    _dependencyResolutionService.AddChildDependency(resolvedDependency, childDependency);
                }
            });
        }
    }
}

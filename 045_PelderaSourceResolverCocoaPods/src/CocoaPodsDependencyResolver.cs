/*
 * Resolves the CocoaPods dependencies of one Podfile per call and hands them to a shared
 * dependency resolution service. Both public entry points run the same private flow inside a
 * logging span. The flow checks the options, resets and labels the service, skips Podfile.lock
 * entries and requires the pod tool. It then reads the lock file named in the options, or runs pod
 * install to produce one beside the Podfile. The lock file text is parsed into nodes keyed by
 * name, and these are added to the service with their parent-child links. Failures while producing
 * or parsing the lock file become a failed status with a message rather than an exception. The
 * result is closed in the old or new tree shape, as the scan arguments choose.
 */
using Autofac;
using Peldera.SourceResolver.CocoaPods.CommandExecutor;
using Peldera.SourceResolver.CocoaPods.Parser;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using System.IO;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsDependencyResolver : IDependencyResolver
{
    /// <summary>
    /// The service holds per-file state between calls, so each resolution must begin by resetting
    /// it.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ICocoaPodsCommandExecutor _cocoaPodsCommandExecutor;
    private readonly IPodfileLockParser _podfileLockParser;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public CocoaPodsDependencyResolver(
        IDependencyResolutionService dependencyResolutionService,
        ICocoaPodsCommandExecutor cocoaPodsCommandExecutor, 
        IScanArgumentsProvider scanArgumentsProvider, 
        IPodfileLockParser podfileLockParser, 
        IExtendedLogger logger)
    {
        _dependencyResolutionService = dependencyResolutionService;
        // Scan arguments are read once here, and this snapshot's ShouldUseNewTreeStructure decides
        // the result shape for every later call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _cocoaPodsCommandExecutor = cocoaPodsCommandExecutor;
        _podfileLockParser = podfileLockParser;
        _logger = logger;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory, 
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // Both entry points run the identical resolution and differ only in the span name
        // recorded.
        return _logger.CaptureSpanAsync(nameof(ResolveDependencies), () =>
            DependenciesResolution(resolveOptions, baseDirectory, relativeFilePath));
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        return _logger.CaptureSpanAsync(nameof(ResolveDependenciesNewTree), () =>
            DependenciesResolution(resolveOptions, baseDirectory, relativeFilePath));
    }

    private async Task<IEnumerable<DependencyResolutionResult>> DependenciesResolution(ResolveOptions resolveOptions, string baseDirectory,
        string relativeFilePath)
    {
        // Options of another type, or with a different dependency type, are refused. The error is
        // logged and a single empty result is returned in the shape the scan expects, without
        // touching the resolution service.
        if (resolveOptions is not CocoaPodsResolveOptions
            || resolveOptions.DependencyType != DependencyType.CocoaPodsPodspec)
        {
            _logger.Error("This project should not be resolved by CocoaPods");
            return _scanArguments.ShouldUseNewTreeStructure
                ? new[] { new DependencyResolutionResultV2(null, null) }
                : new[] { new DependencyResolutionResultV1(null) };
        }

        // Reset must come first, since the service would otherwise still carry the previous file's
        // dependencies and status; the file and module type are then recorded for the result.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.CocoaPodsPodspec);

        // The options analyzer emits entries for Podfile.lock files as well as Podfiles, so those
        // entries are marked ignored here and each project is resolved once, through its Podfile.
        if (ShouldIgnoreFile(relativeFilePath))
        {
            _dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.IgnoredByPackageManagerFile);
            return EndResolution().ToArray();
        }

        // A missing pod tool throws PrerequisiteException, which neither this method nor
        // GetResults catches, so it leaves the returned task as a fault instead of a result.
        await CheckIfAvailable();
        await GetResults(baseDirectory, relativeFilePath, (CocoaPodsResolveOptions)resolveOptions);

        return EndResolution().ToArray();
    }

    /// <summary>
    /// Only the file name is compared, ignoring case, so a Podfile.lock in any directory matches.
    /// </summary>
    private static bool ShouldIgnoreFile(string fullFilePath)
    {
        return Path.GetFileName(fullFilePath).EqualsIgnoreCase(Constants.LockFileName);
    }

    private async Task GetResults(string baseDirectory, string relativeFilePath, CocoaPodsResolveOptions resolveOptions)
    {
        // Stays empty when GeneratePodfile throws, and that is what skips the parse step below.
        var podfileLockPath = string.Empty;

        try
        {
            podfileLockPath = await GeneratePodfile(baseDirectory, relativeFilePath, resolveOptions);
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message, ex);
            _dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.FailedToResolveDependencies);
            _dependencyResolutionService.SetMessage($"CocoaPodsDependencyResolver failed - {ex.Message}");
        }

        if (!string.IsNullOrEmpty(podfileLockPath))
        {
            PopulateDependencyResolutionService(podfileLockPath);
        }
    }

    private async Task<string> GeneratePodfile(string baseDirectory, string relativeFilePath,
        CocoaPodsResolveOptions resolveOptions)
    {
        // For a Podfile at the base directory's root, the directory name is empty, so the manifest
        // directory is the base directory itself.
        var manifestFileDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty);

        string podfileLockFilePath;

        // An existing lock file found by the analyzer is used as it is. Only when none was found
        // is pod install run in the Podfile's directory, where it is expected to write
        // Podfile.lock. A non-zero exit throws, and GetResults catches it.
        if (string.IsNullOrEmpty(resolveOptions.LockFile))
        {
            await _cocoaPodsCommandExecutor.GeneratePodfileLock(manifestFileDirectory);
            podfileLockFilePath = Path.Combine(manifestFileDirectory, Constants.LockFileName);
        }
        else
        {
            // The analyzer stores a full path. When that path is rooted, Path.Combine returns it
            // unchanged and baseDirectory has no effect.
            podfileLockFilePath = Path.Combine(baseDirectory, resolveOptions.LockFile);
        }

        return podfileLockFilePath;
    }

    private async Task CheckIfAvailable()
    {
        if (!await _cocoaPodsCommandExecutor.IsCocoaPodsAvailable())
        {
            throw new PrerequisiteException("CocoaPods is not available",
                ResolvingModuleType.CocoaPodsPodspec,
                DependencyResolverStatus.PrerequisiteNotInstalled);
        }
    }

    /// <summary>
    /// Any failure in reading, parsing or adding nodes sets status Failed with the exception
    /// message; Resolved is set only after every node has been added.
    /// </summary>
    private void PopulateDependencyResolutionService(string podfileLockPath)
    {
        try
        {
            var podfileLockContent = File.ReadAllText(podfileLockPath);

            var resolvedDependencies = _podfileLockParser.ParsePodfileLock(podfileLockContent);

            AddDependenciesToResolutionService(resolvedDependencies);

            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Resolved);
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message, ex);
            _dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.FailedToResolveDependencies);
            _dependencyResolutionService.SetMessage($"CocoaPodsDependencyResolver failed - {ex.Message}");
        }
    }

    /// <summary>
    /// Each node is added, then each child id is looked up by its built name, such as
    /// Firebase:Core, among the same dictionary's keys; a child with no node is skipped without
    /// error.
    /// </summary>
    private void AddDependenciesToResolutionService(
        IDictionary<string, ResolvedDependencyV2> resolvedDependencies)
    {
        foreach (var (_, resolvedDependency) in resolvedDependencies)
        {
            var childrenDirectDependencies = resolvedDependency.Children;

            _dependencyResolutionService.AddDependency(resolvedDependency);

            childrenDirectDependencies.ForEach(id =>
            {
                resolvedDependencies.TryGetValue(id.Name, out var node);

                if (node is not null)
                {
                    _dependencyResolutionService.AddChildDependency(resolvedDependency, node);
                }
            });
        }
    }

    /// <summary>
    /// Closes the resolution in the tree shape the scan arguments choose, the same choice that
    /// shapes the empty result returned for foreign options.
    /// </summary>
    private DependencyResolutionResult EndResolution()
    {
        if (!_scanArguments.ShouldUseNewTreeStructure)
        {
            return _dependencyResolutionService.EndDependencyResolutionOldTree();
        }
        
        return _dependencyResolutionService.EndDependencyResolution();
    }
}

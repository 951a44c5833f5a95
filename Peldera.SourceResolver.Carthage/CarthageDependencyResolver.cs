/*
 * Resolves one Carthage manifest into dependency resolution results by filling a shared dependency
 * resolution service and then reading its output. ResolveDependencies checks the options first and
 * then runs Resolve inside an execution-time measurement tagged with the file path and "Carthage".
 * Resolve either marks the file as skipped, or reads the manifest and passes its content, project
 * directory and private flag to the hierarchy builder, which records dependencies into the
 * service. Both branches end by returning what EndDependencyResolution yields. Exceptions thrown
 * while reading or building are turned into an UnKnownError status and message rather than
 * propagated.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.SourceResolver.Carthage.Services;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Carthage;

public sealed class CarthageDependencyResolver : IDependencyResolver
{
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Holds the resolution state for the file being resolved: status, module type, message and
    /// tree are set on it step by step and collected at the end.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ICarthageHierarchyBuilder _carthageHierarchyBuilder;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;

    public CarthageDependencyResolver(
        IExtendedLogger logger,
        IDependencyResolutionService dependencyResolutionService,
        ICarthageHierarchyBuilder carthageHierarchyBuilder,
        IExecutionTimeCollector executionTimeCollector,
        IFileSystem fileSystem)
    {
        _logger = logger;
        _dependencyResolutionService = dependencyResolutionService;
        _carthageHierarchyBuilder = carthageHierarchyBuilder;
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath, ResolveOptions resolveOptions)
    {
        // The checks run synchronously before the timed call is created, so they fall outside the
        // execution-time measurement.
        CheckIfValid(resolveOptions, relativeFilePath);
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(baseDirectory, relativeFilePath, resolveOptions),
            "DependencyResolver", relativeFilePath, "Carthage", false);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        // The pattern both casts and reads the skip flag. The analyzer sets
        // FileShouldNotBeResolved on a Cartfile that has a Cartfile.resolved beside it, so that
        // sibling entry supplies the dependencies instead.
        if (resolveOptions is not CarthageResolveOptions carthageResolveOptions ||
            carthageResolveOptions.FileShouldNotBeResolved)
        {
            // The skip branch sets only the file, module type and Skipped status, and builds no
            // tree.
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.DependencyName);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
            _logger.Debug(relativeFilePath + " will be resolved with Cartfile.resolved");
        }
        else
        {
            var projectFilesContent = GetCarthageManifests(carthageResolveOptions, baseDirectory, relativeFilePath);
            await PopulateDependencyResolutionServiceTree(baseDirectory, relativeFilePath, projectFilesContent);
        }

        // ToArray materialises the service's results into an array before the task completes.
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private static void CheckIfValid(ResolveOptions resolveOptions, string relativeFilePath)
    {
        Ensure.That("resolveOptions is not CarthageResolveOptions", resolveOptions is CarthageResolveOptions);
        Ensure.That($"{resolveOptions.DependencyType} is not CARTHAGE",
            resolveOptions.DependencyType == DependencyType.Carthage);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
    }

    /// <summary>
    /// Returns empty content when the path is blank or no file exists there, so a missing manifest
    /// reaches the hierarchy builder as an empty string rather than a read error.
    /// </summary>
    private static Task<string> GetContentFromOptionalManifestFile(string optionalPath)
    {
        return !string.IsNullOrWhiteSpace(optionalPath) && File.Exists(optionalPath)
            ? File.ReadAllTextAsync(optionalPath)
            : string.Empty.ToTask();
    }
    
    private async Task PopulateDependencyResolutionServiceTree(string baseDirectory, string relativeFilePath, 
        (string ManifestFilePath, bool IsPrivate) manifests)
    {
        // The reset and the file and module settings come before building, so what the builder
        // records is attached to this manifest.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.DependencyName);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        // Project directory is the manifest's folder under baseDirectory: "/repo" with
        // "ios/Cartfile" gives "/repo/ios"; plain "Cartfile" has an empty directory name, so the
        // result is "/repo".
        var pathProject = _fileSystem.Path.Combine(baseDirectory,
            _fileSystem.Path.GetDirectoryName(relativeFilePath) ?? string.Empty);

        var (manifestFilePath, isPrivate) = manifests;


        try
        {
            var firstCarthageFileContent = await GetContentFromOptionalManifestFile(manifestFilePath);
            var carthageProjectFilesContent = new CarthageProjectFilesContent(pathProject, firstCarthageFileContent, isPrivate);
            await _carthageHierarchyBuilder.HierarchyBuilder(_dependencyResolutionService, carthageProjectFilesContent);
            // Resolved is set only after the builder finishes without throwing.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Resolved);
        }
        catch (Exception e)
        {
            _logger.Warning(e.Message, e);
            // Any exception from reading or building ends here: the status becomes UnKnownError
            // and the message carries the exception text after a fixed prefix.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnKnownError);
            _dependencyResolutionService.SetMessage("CarthageDependencyResolver failed - " + e.Message);
        }
    }
    
    /// <summary>
    /// Joins base and relative path, e.g. "/repo" and "ios/Cartfile.private" give
    /// "/repo/ios/Cartfile.private"; IsPrivate is false unless the options are Carthage options
    /// with IsPrivate set.
    /// </summary>
    private (string ManifestFilePath, bool IsPrivate) GetCarthageManifests(ResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath)
    {
        var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

        var isPrivate = resolveOptions is CarthageResolveOptions carthageResolveOptions && carthageResolveOptions.IsPrivate;

        return (manifestFilePath, isPrivate);
    }
}

/*
 * Runs one project scan. It reads the project path and arguments from the project context
 * provider. If a results file from an earlier run is found, it deserializes that file and returns
 * it without resolving anything. Otherwise it analyzes the folder to collect file metadata, gets
 * per-manifest resolver configurations from the configuration generator, groups them by dependency
 * type and resolves the groups concurrently. Each manifest's outcome goes into a shared
 * ConcurrentBag, including a built failed result when its resolver throws, and the results
 * aggregator combines the bag with the file metadata. The project context must already be set on
 * its provider before ScanProjectAsync runs.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace Peldera.SourceResolver;

public sealed class ScanExecutor : IScanExecutor
{
    /// <summary>
    /// A comma-separated glob list built with the platform directory separator, so each folder
    /// pattern matches a whole path segment inside the tree, e.g. a/node_modules/b on Unix. The
    /// configurations entry has no separators and matches anywhere in a path. It is passed to
    /// folder analysis as the fixed exclude pattern alongside the user's excludes, and is also
    /// logged when the scan starts.
    /// </summary>
    private static readonly ScanFilePattern AdditionalScanExcludePattern = new ScanFilePattern($"*{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}*," +
                                                                                               $"*{Path.DirectorySeparatorChar}bower_components{Path.DirectorySeparatorChar}*," +
                                                                                               $"*.cxsca.configurations*," +
                                                                                               $"*{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}*," +
                                                                                               $"*{Path.DirectorySeparatorChar}vendor{Path.DirectorySeparatorChar}*," +
                                                                                               $"*{Path.DirectorySeparatorChar}Carthage{Path.DirectorySeparatorChar}*");

    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IFolderAnalyzer _folderAnalyzer;
    private readonly IProjectContextProvider _projectContextProvider;
    private readonly IResolutionResultsAggregator _resultsAggregator;
    private readonly IDependencyResolvingService _dependencyResolvingService;
    private readonly IResolutionConfigurationGenerator _configurationGenerator;
    private readonly IDependencyResolutionConfigurationManager _configurationManager;

    public ScanExecutor(IFileSystem fileSystem,
        IExtendedLogger logger,
        IFolderAnalyzer folderAnalyzer,
        IProjectContextProvider projectContextProvider,
        IResolutionResultsAggregator resultsAggregator,
        IDependencyResolvingService dependencyResolvingService,
        IResolutionConfigurationGenerator configurationGenerator,
        IDependencyResolutionConfigurationManager configurationManager)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _folderAnalyzer = folderAnalyzer;
        _resultsAggregator = resultsAggregator;
        _configurationManager = configurationManager;
        _projectContextProvider = projectContextProvider;
        _configurationGenerator = configurationGenerator;
        _dependencyResolvingService = dependencyResolvingService;
    }

    #region ScanProjectAsyncFlow

    public async Task<SourceResolverResult> ScanProjectAsync()
    {
        (var projectPath, ScanArguments scanArguments) = _projectContextProvider.GetProjectContext();
        _logger.Info("Starting project folder scan", new { projectPath, AdditionalScanExcludePattern, scanArguments });

        // This shortcut runs before folder analysis. Any non-blank file content is treated as a
        // complete serialized result and returned as is, so no package manager runs.
        var alreadyResolvedResults = await CheckIfItComesFromScaResolver(projectPath);
        if (!string.IsNullOrWhiteSpace(alreadyResolvedResults))
        {
            return JsonConvert.DeserializeObject<SourceResolverResult>(alreadyResolvedResults);
        }

        var fileMetadata = await FolderAnalyzerStep(scanArguments);

        var resolversConfiguration = await _configurationGenerator.GetConfigurationsForManifestFiles(fileMetadata);

        // There is one group per dependency type. Manifests in the same group are resolved one
        // after another, while different groups run in parallel.
        var manifestFilesGrouppedByDependencyType = resolversConfiguration.GroupBy(p => p.ResolveOptions.DependencyType);

        var executionTasks = new List<Func<Task>>();
        // A ConcurrentBag is used because several groups add to it at the same time. It gives no
        // ordering, so results do not follow manifest order.
        var packageManagersResults = new ConcurrentBag<PackageManagerResolutionResults>();
        foreach (var manifestsByPackageManager in manifestFilesGrouppedByDependencyType.Select(m => m))
        {
            executionTasks.Add(() => ExecutePackageManager(manifestsByPackageManager, scanArguments, packageManagersResults));
        }
        // Invoking each factory starts its group, and WhenAll waits for all of them. Because
        // TryToResolveDependencies catches resolver exceptions, one failing manifest does not
        // fault the other groups.
        await Task.WhenAll(executionTasks.Select(a => a()));

        return _resultsAggregator.BuildSourceResolverResult(fileMetadata, packageManagersResults);
    }

    /// <summary>
    /// Awaits each manifest in turn, so within one dependency type at most one resolution runs at a
    /// time.
    /// </summary>
    private async Task ExecutePackageManager(IEnumerable<ManifestResolvingConfiguration> manifests,
        IScanArguments scanArguments,
        ConcurrentBag<PackageManagerResolutionResults> packageManagersResults)
    {
        foreach (var manifestConfiguration in manifests)
        {
            packageManagersResults.Add(await TryToResolveDependencies(manifestConfiguration, scanArguments));
        }
    }

    /// <summary>
    /// Searches the whole project tree recursively, without the exclude patterns, for files
    /// matching the results file name pattern. With exactly one match, it returns that file's
    /// content. With several matches, it uses only the copy at the project root; if the root has
    /// none, it warns and returns an empty string. With no match, it returns an empty string, which
    /// sends the caller on to normal resolution.
    /// </summary>
    private async Task<string> CheckIfItComesFromScaResolver(string projectPath)
    {
        var resultFiles = Directory.EnumerateFiles(projectPath, "*.*", SearchOption.AllDirectories)
            .Where(f => ScaResolverConstants.ManifestFileNamePattern.IsMatchingAnyPattern(f))
            .ToList();
        string alreadyResolvedResults = string.Empty;
        switch (resultFiles.Count)
        {
            // Matches only when the count is exactly 1. A count of 0 matches neither case and
            // leaves the empty string.
            case <= 1 when resultFiles.Count == 1:
            {
                var firstResultFile = resultFiles.FirstOrDefault()!;
                alreadyResolvedResults = await _fileSystem.ReadFileAsync(firstResultFile);
                break;
            }
            case > 1:
            {
                _logger.Info("Multiple .cxsca-results.json found.");
                // With several candidates the root copy wins: for example, if both the root and
                // sub/ hold one, the root file's content is returned.
                var potentialSca = Path.Combine(projectPath, ".cxsca-results.json");
                if (_fileSystem.FileExists(potentialSca))
                {
                    alreadyResolvedResults = await _fileSystem.ReadFileAsync(potentialSca);
                    _logger.Info("Taking .cxsca-results.json from root.");
                }
                else
                {
                    _logger.Warning("Could not infer which .cxsca-results.json to use, attempting manifest resolution.");
                }
                break;
            }
        }
        return alreadyResolvedResults;
    }

    private async Task<IEnumerable<FileMetadata>> FolderAnalyzerStep(IScanArguments scanArguments)
    {
        // User exclude patterns default to an empty pattern when none were given, so the analyzer
        // always receives a non-null value.
        var additionalScanExcludePattern = new FolderAnalyzerParameters
        {
            ExcludePattern = AdditionalScanExcludePattern,
            UserExcludePattern = scanArguments.ExcludePatterns ?? new ScanFilePattern(),
            IncludePattern = _configurationManager.GetAllResolverRequiredFilesPattern()
        };
        var fileMetadata = await _folderAnalyzer.AnalyzeFolder(additionalScanExcludePattern);
        return fileMetadata;
    }

    /// <summary>
    /// Builds the placeholder result for a manifest whose resolution threw. It has status
    /// FailedToResolveDependencies, module type None and the manifest's relative path, in the V1 or
    /// V2 shape selected by ShouldUseNewTreeStructure.
    /// </summary>
    private static DependencyResolutionResult GetFailedResult(IManifestFileResolveParams manifestConfiguration, IScanArguments scanArguments)
    {
        if (!scanArguments.ShouldUseNewTreeStructure)
        {
            return new DependencyResolutionResultV1
            {
                PackageManagerFile = manifestConfiguration.ManifestFileRelativePath,
                DependencyResolverStatus = DependencyResolverStatus.FailedToResolveDependencies,
                ResolvingModuleType = ResolvingModuleType.None,
            };
        }

        return new DependencyResolutionResultV2
        {
            PackageManagerFile = manifestConfiguration.ManifestFileRelativePath,
            DependencyResolverStatus = DependencyResolverStatus.FailedToResolveDependencies,
            ResolvingModuleType = ResolvingModuleType.None,
        };
    }

    /// <summary>
    /// Wraps the resolving service call so that any exception is logged with the manifest path and
    /// turned into a failed result instead of propagating. The failure result is built from
    /// GetFailedResult, with null and false as the other two constructor arguments.
    /// </summary>
    private async Task<PackageManagerResolutionResults> TryToResolveDependencies(ManifestResolvingConfiguration manifestConfiguration,
        IScanArguments scanArguments)
    {
        PackageManagerResolutionResults packageManagerResults;
        try
        {
            packageManagerResults = await _dependencyResolvingService.ResolveDependenciesConfig(manifestConfiguration);
        }
        catch (Exception exception)
        {
            _logger.Error($"TryToResolveDependencies Failed to resolve dependencies on {manifestConfiguration.ManifestFileRelativePath}", exception);
            packageManagerResults = new PackageManagerResolutionResults(GetFailedResult(manifestConfiguration, scanArguments).ToArray(), null, false);
        }
        return packageManagerResults;
    }
    #endregion
}

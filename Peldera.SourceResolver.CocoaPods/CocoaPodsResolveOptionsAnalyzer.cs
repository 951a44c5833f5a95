/*
 * Builds CocoaPods resolve options from the scanned paths, timing the work under a CocoaPods
 * metric. Each path named Podfile or Podfile.lock gets an options entry keyed by its relative
 * path, holding its full path and any existing sibling lock file. A failure on one path is logged
 * and skipped. Finally all matched paths are handed to the manifest file store with the scan
 * arguments, which are read once at construction.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;
        
    public CocoaPodsResolveOptionsAnalyzer(IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _executionTimeCollector = executionTimeCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
    }

    public bool IsQuickAnalyzer => false;
        
    /// <summary>
    /// Times the analysis under "ResolveOptionsAnalyzerPM", with the package manager name as metric
    /// data.
    /// </summary>
    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var metricData = new Dictionary<string,string>
        {
            {"PackageManager", "CocoaPods"}
        };

        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                       () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory), 
                       "ResolveOptionsAnalyzerPM", 
                       metricData);
    }
        
    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var results = new DependencyResolutionConfiguration();

        // Lock file paths match too, so they get entries as well; the resolver later reports those
        // as having no dependencies.
        var manifestFiles = GetManifestFiles(relativeFilePaths);
        foreach (var relativeManifestPath in manifestFiles)
        {
            try
            {
                var manifestFileFullPath = _fileSystem.Path.Combine(baseDirectory, relativeManifestPath);
                _logger.Debug($"Found {Constants.ManifestFileName}: {relativeManifestPath}");
                results.FileResolveConfigurations.Add(relativeManifestPath, new CocoaPodsResolveOptions(
                    manifestFileFullPath,
                    GetLockFile(manifestFileFullPath)));
            }
            catch (Exception e)
            {
                // A failing path is only logged, so the other manifests still get configurations.
                _logger.Warning($@"Fail to add {relativeManifestPath} to resolution", e);
            }
        }
        
        // Every matched path is stored, whether or not its options entry was added.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifestFiles, null);
        
        return results;
    }
    private IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath =>
                   _fileSystem.Path.GetFileName(filePath)
                              .EqualsIgnoreCase(Constants.ManifestFileName)
                   || _fileSystem.Path.GetFileName(filePath)
                              .EqualsIgnoreCase(Constants.LockFileName));
    }
        
    /// <summary>
    /// Returns the full path of a Podfile.lock beside the manifest if it exists, else an empty
    /// string. For example, "/repo/ios/Podfile" gives "/repo/ios/Podfile.lock". For a lock file
    /// path, the result is the file itself.
    /// </summary>
    private string GetLockFile(string manifestFileFullPath)
    {
        var directoryName = _fileSystem.Path.GetDirectoryName(manifestFileFullPath) ?? string.Empty;
        var lockFileFullPath = _fileSystem.Path.Combine(directoryName, Constants.LockFileName);

        bool lockFileNotExist = !_fileSystem.File.Exists(lockFileFullPath);

        if (string.IsNullOrEmpty(directoryName) || lockFileNotExist)
        {
            return string.Empty;
        }
        
        _logger.Debug($"Found {Constants.LockFileName}: {lockFileFullPath}");

        return lockFileFullPath;
    }
}

/*
 * Builds the resolve configuration for every Gemfile in the scanned list, then stores those
 * manifests plus any lock files found beside them. Each Gemfile gets options holding its full
 * path, its sibling lock file's full path or null, and a flag. A failure on one manifest is logged
 * and the rest continue. The whole run is timed under a RubyGems package manager tag.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.RubyGems;

public sealed class RubyGemsResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;

    public RubyGemsResolveOptionsAnalyzer(
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        // Scan arguments are read once here and reused by every call to the store.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var tag = new Dictionary<string, string>() { { "PackageManager", "RubyGems" } };
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(()
            => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM", tag);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        var filesToStore = new List<string>();
        // This filter is lazy. It is enumerated by the loop and again by the store call after
        // concatenation, so file names are matched twice.
        var manifests = GetManifests(relativeFilePaths);

        foreach (var manifestFile in manifests)
        {
            try
            {
                var fullManifestPath = _fileSystem.Path.Combine(baseDirectory, manifestFile);
                var lockFilePath = GetLockFilePath(fullManifestPath);

                // Only lock files that exist are stored, converted back to a path relative to the
                // base directory.
                if (!lockFilePath.IsNullOrEmpty())
                {
                    filesToStore.Add(_fileSystem.Path.GetRelativePath(baseDirectory, lockFilePath)!);
                }

                // Compares full paths by ordinal string equality; a null lock path makes this
                // false.
                bool shouldNotResolveMainFile = fullManifestPath == lockFilePath;
                var resolveOptions = new RubyGemsResolveOptions
                    (fullManifestPath, lockFilePath, shouldNotResolveMainFile);

                dependencyResolutionConfiguration.FileResolveConfigurations.Add
                    (manifestFile, resolveOptions);
            }
            catch (Exception ex)
            {
                // A manifest that fails here is left out of the configuration but still reaches
                // the store, which gets the unfiltered manifest list.
                _logger.Warning("Fail to add " + manifestFile + " to resolution", ex);
            }
        }

        manifests = manifests.Concat(filesToStore);
        // Storing runs only after all options are built.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifests);
        return dependencyResolutionConfiguration;
    }

    private IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // Matches case-insensitively on the file name alone, so a manifest in any subdirectory is
        // picked up.
        return relativeFilePaths.Where(filePath => _fileSystem.Path
            .GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName));
    }

    private string GetLockFilePath(string manifestFilePath)
    {
        // A path with no directory part falls back to an empty directory, so the lookup is
        // relative to the current directory.
        var directory = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
        var lockFilePath = _fileSystem.Path.Combine(directory, Constants.LockFileName);

        if (!_fileSystem.File.Exists(lockFilePath))
        {
            return null;
        }

        return lockFilePath;
    }
}

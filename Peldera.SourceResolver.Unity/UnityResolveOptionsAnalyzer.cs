/*
 * Builds per-manifest Unity resolve options from a scan's relative file list. It keeps files named
 * manifest.json whose JSON has a dependencies object and pairs each with a packages-lock.json in
 * the same folder. When no lock file exists, each manifest is instead paired with the package.json
 * files exactly one folder below it. The chosen manifests, existing lock files and package.json
 * paths are collected and stored in one call at the end through IStoreManifestFiles. A failure on
 * one manifest is logged, and that manifest gets no options.
 */
using System.IO.Abstractions;
using Peldera.Infra;

using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.Unity.DependencyResolution.Models;

namespace Peldera.SourceResolver.Unity;

public sealed class UnityResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    public bool IsQuickAnalyzer => false;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;
    private readonly ICustomConverter _customConverter;


    public UnityResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector, IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles, ICustomConverter customConverter)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        // Scan arguments are fetched once at construction and reused when storing files.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
        _customConverter = customConverter;
    }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => { return GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory); },
            "ResolveOptionsAnalyzerPM", new Dictionary<string, string>
            {
                { "PackageManager", "Unity" }
            });
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        var manifestFiles = await GetManifests(baseDirectory, relativeFilePaths);
        // A copy, so lock and package.json paths can be appended while the loop still walks the
        // original manifest list.
        var files = manifestFiles.ToList();
        foreach (var manifestFile in manifestFiles)
        {
            try
            {
                // Absolute, so the lock path and the manifest path kept in the options are
                // absolute too.
                var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, manifestFile);
                
                var lockFilePath = GetLockFilePath(manifestFilePath);

                if (_fileSystem.File.Exists(lockFilePath))
                {
                    // Stored relative to baseDirectory, like the other entries in files.
                    files.Add(_fileSystem.Path.GetRelativePath(baseDirectory, lockFilePath));
                }
                
                var hasLockFilePath = _fileSystem.File.Exists(lockFilePath);
                // With a lock file no package.json paths are gathered, because the resolver then
                // builds the graph from the lock file alone.
                var transitiveManifestPaths = hasLockFilePath
                    ? new List<string>()
                    : GetPackageManifestTransitiveDependencies(relativeFilePaths, manifestFile);
                
                files.AddRange(transitiveManifestPaths);
                
                // The lock path is passed even when the file is missing; hasLockFilePath records
                // whether it exists.
                var resolveOptions = new UnityResolveOptions(manifestFilePath, lockFilePath, hasLockFilePath, transitiveManifestPaths);

                // Keyed by the relative manifest path, not the absolute one held in the options.
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFile, resolveOptions);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Fail to add {manifestFile} to resolution", ex);
            }
        }

        // Stored once, after all manifests are processed.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, files);
        return dependencyResolutionConfiguration;
    }

    private IEnumerable<string> GetPackageManifestTransitiveDependencies(
        IEnumerable<string> relativeFilePaths, 
        string manifestFile)
    {
        // For a manifest at the scan root the directory is empty, so every package.json exactly
        // one folder deep matches.
        var manifestDirectory = _fileSystem.Path.GetDirectoryName(manifestFile) ?? string.Empty;
        
        // Example: "Game/Packages/manifest.json" has directory "Game/Packages".
        // "Game/Packages/com.foo/package.json" has grandparent "Game/Packages" and is kept, while
        // "Game/Packages/com.foo/sub/package.json" is not. The StartsWith test narrows candidates
        // before the exact grandparent comparison.
        return relativeFilePaths
            .Where(filename => _fileSystem.Path.GetFileName(filename).Equals(Constants.TransitiveManifestFileName))
            .Where(filename => filename.StartsWith(manifestDirectory))
            .Where(filename => manifestDirectory.Equals(_fileSystem.Path.GetDirectoryName(_fileSystem.Path.GetDirectoryName(filename))));
    }

    private string GetLockFilePath(string manifestFilePath)
    {
        // A null directory becomes an empty string, so the lock path becomes the bare file name.
        return _fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty,
            Constants.LockFileName);
    }

    private ValueTask<List<string>> GetManifests(string baseDirectory, IEnumerable<string> relativeFilePaths)
    {
        // The name filter runs before any file is read, so only files named exactly manifest.json
        // (case-sensitive) are deserialized.
        return relativeFilePaths
            .ToAsyncEnumerable()
            .Where(filename => Constants.ManifestFileName.Equals(_fileSystem.Path.GetFileName(filename)))
            .WhereAwait(f => IsUnityManifest(baseDirectory, f))
            .ToListAsync();
    }

    /// <summary>
    /// Tells a Unity manifest apart from other manifest.json files by requiring a dependencies
    /// object; a file without that key, or whose JSON is null, is left out.
    /// </summary>
    private async ValueTask<bool> IsUnityManifest(string baseDirectory, string relativePath)
    {
        var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, relativePath);
        var manifest = await _customConverter.DeserializeFromJsonFile<UnityDependencies>(manifestFilePath);

        return manifest?.Dependencies != null;
    }
}

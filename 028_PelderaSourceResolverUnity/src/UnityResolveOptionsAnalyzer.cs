/*
 * Builds Unity resolve options for each scanned manifest.json and records which files took part.
 * For each manifest, the sibling packages-lock.json is checked. Only when it is missing are
 * package.json files one folder below the manifest's directory attached as transitive manifests.
 * Lock, transitive and manifest paths are then stored under the scan id. When the Unity feature
 * flag is off, an empty configuration is returned and nothing is stored.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.Unity.DependencyResolution;
using Peldera.Infra;

namespace Peldera.SourceResolver.Unity;

/// <summary> Analyzes Unity manifests and lock files to produce dependency resolution configurations. </summary>
public sealed class UnityResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly ICustomFeatureFlagsEvaluator _featureFlagsEvaluator;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;

    /// <summary> Initializes a new instance of the <see cref="UnityResolveOptionsAnalyzer"/> class. </summary>
    public UnityResolveOptionsAnalyzer(
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        ICustomFeatureFlagsEvaluator featureFlagsEvaluator,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _featureFlagsEvaluator = featureFlagsEvaluator;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
    }

    /// <summary> Generates a resolution configuration for Unity based on relative manifest file paths. </summary>
    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory, IScanArguments scanArguments)
    {
        // Storing uses the scan arguments read in the constructor; the scanArguments parameter is
        // not passed on.
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory), "DepedencyResolveOptionsAnalyzer",
            ResolvingModuleType.Unity.ToString());
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

        if (!_featureFlagsEvaluator.IsUnityEnabled())
        {
            return dependencyResolutionConfiguration;
        }

        var unityOptionsCollection = new List<string>();

        var manifestFiles = GetManifests(relativeFilePaths);
        foreach (var relativeFilePath in manifestFiles)
        {
            try
            {
                var manifestFile = Path.Combine(baseDirectory, relativeFilePath);

                // This always yields a path, whether or not the file exists, so LockFile in the
                // options is never null from here and HasLockFile carries existence.
                var unityLockFilePath = GetLockFilePath(manifestFile);

                var hasLockFile = _fileSystem.FileExists(unityLockFilePath);

                if (hasLockFile)
                {
                    // Stored paths are relative to baseDirectory, like the manifest paths added
                    // after the loop.
                    unityOptionsCollection.Add(Path.GetRelativePath(baseDirectory, unityLockFilePath!));
                }

                // A lock file already lists the full tree, so transitive package.json files are
                // gathered only when there is none.
                var transitiveManifestFiles = hasLockFile
                    ? new List<string>()
                    : GetPackageManifestTransitiveDependencies(relativeFilePaths, relativeFilePath);

                // The transitive query is deferred: AddRange evaluates it here, and the resolver
                // evaluates it again over relativeFilePaths.
                unityOptionsCollection.AddRange(transitiveManifestFiles);

                var unityResolveOptions =
                    new UnityResolveOptions(manifestFile, unityLockFilePath, hasLockFile, transitiveManifestFiles);

                dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath, unityResolveOptions);
            }
            catch (Exception ex)
            {
                // The manifest is left out of the configuration and the loop continues; a lock or
                // transitive path already added for it stays in the stored list.
                _logger.Warning($"Fail to add {relativeFilePath} to resolution", ex);
            }
        }

        // Manifests are appended after the loop, so they are stored even when their own entry
        // failed.
        unityOptionsCollection.AddRange(manifestFiles);

        await _storeManifestFiles.Store(baseDirectory, _scanArguments.ScanId.ToString(), unityOptionsCollection);

        return dependencyResolutionConfiguration;
    }

    /// <summary>
    /// Keeps package.json paths whose grandparent directory equals the manifest's directory;
    /// StartsWith only narrows the set first. Example: manifest Proj/Packages/manifest.json gives
    /// Proj/Packages, so Proj/Packages/com.foo/package.json matches and
    /// Proj/Packages/com.foo/sub/package.json does not. A manifest with no directory gives an empty
    /// string, which matches any package.json exactly one folder deep.
    /// </summary>
    private static IEnumerable<string> GetPackageManifestTransitiveDependencies(
        IEnumerable<string> relativeFilePaths,
        string manifestFile)
    {
        var manifestDirectory = Path.GetDirectoryName(manifestFile) ?? string.Empty;
        return relativeFilePaths
            .Where(filename => Path.GetFileName(filename).Equals(Constants.TransitiveManifestFileName))
            .Where(filename => filename.StartsWith(manifestDirectory))
            .Where(filename =>
                manifestDirectory.Equals(Path.GetDirectoryName(Path.GetDirectoryName(filename))));
    }

    private static string GetLockFilePath(string manifestFilePath)
    {
        return Path.Combine(Path.GetDirectoryName(manifestFilePath) ?? string.Empty, Constants.LockFileName);
    }

    /// <summary>
    /// The default string Equals is ordinal and case-sensitive, so only files named exactly
    /// manifest.json become roots.
    /// </summary>
    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths
            .Where(filename => Constants.ManifestFileName.Equals(Path.GetFileName(filename)));
    }
}

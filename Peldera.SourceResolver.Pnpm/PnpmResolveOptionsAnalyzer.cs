/*
 * Decides which scanned files are pnpm lockfiles and builds per-file resolve options for them, but
 * only when the pnpm feature flag is on. Matching uses the built-in lockfile patterns plus any
 * extra patterns given under the pnpm key in the scan arguments. Each match gets options naming
 * the package.json in its directory when that file is also in the scanned list. The matched files
 * are then stored before the configuration is returned.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Pnpm;

public sealed class PnpmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IStoreScanFiles _storeScanFiles;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;
    private readonly IFeatureFlagsProvider _featureFlagsProvider;

    public PnpmResolveOptionsAnalyzer(
        IExecutionTimeCollector executionTimeCollector,
        IStoreScanFiles storeScanFiles,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IFeatureFlagsProvider featureFlagsProvider)
    {
        _executionTimeCollector = executionTimeCollector;
        _storeScanFiles = storeScanFiles;
        _fileSystem = fileSystem;
        _featureFlagsProvider = featureFlagsProvider;

        // Scan arguments are read once at construction and reused for every call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        bool isPnpmScanEnabled = _featureFlagsProvider.GetFeatureFlags().ScaPnpmScanEnabled;

        // With the flag off, an empty configuration is returned and nothing is timed or stored.
        if (!isPnpmScanEnabled)
        {
            return new DependencyResolutionConfiguration();
        }

        Dictionary<string, string> additionalTags = new()
        {
            { "PackageManager", "Pnpm" }
        };

        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() =>
        {
            return GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory, _scanArguments);
        }, "ResolveOptionsAnalyzerPM", additionalTags);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        // Generate filters
        ScanFilePattern scanFilePattern = new();
        scanFilePattern.AppendPatterns(Constants.PnpmLockfileScanPattern);

        // Additional pattern keys are looked up in lowercase, i.e. "pnpm".
        string lowerCaseName = "Pnpm".ToLower();
        if (scanArguments.AdditionalManifestPatterns.TryGetValue(lowerCaseName, out ICollection<string>? additionalPatterns))
        {
            scanFilePattern.AppendPatterns(new ScanFilePattern(string.Join(",", additionalPatterns)));
        }

        var analyzerResult = new DependencyResolutionConfiguration();

        // This is a deferred query: both the loop and the store call enumerate it, re-running the
        // pattern match each time.
        var resolvedFiles = relativeFilePaths.Where(p => scanFilePattern.IsMatchingAnyPattern(p));

        HashSet<string> relativeFilePathSet = relativeFilePaths.ToHashSet();

        foreach (string file in resolvedFiles)
        {
            // For "apps/web/pnpm-lock.yaml" this gives "apps/web/package.json" with the platform
            // separator; a root lockfile gives plain "package.json".
            string packageJsonPath = _fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(file) ?? string.Empty, "package.json");
            bool shouldAnalyze = relativeFilePathSet.Contains(packageJsonPath);

            // TryAdd keeps the first options when the same path appears twice.
            analyzerResult.FileResolveConfigurations.TryAdd(file, new PnpmResolveOptions(shouldAnalyze ? packageJsonPath : null));
        }

        await _storeScanFiles.Store(baseDirectory, _scanArguments, resolvedFiles);

        return analyzerResult;
    }
}

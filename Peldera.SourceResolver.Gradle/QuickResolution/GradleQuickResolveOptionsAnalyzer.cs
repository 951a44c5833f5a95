/*
 * Builds the per-file resolution configuration for quick Gradle resolution. Every input path that
 * matches the lockfile pattern gets a GradleQuickResolveOptions entry. The matching files are then
 * stored through IStoreScanFiles, using scan arguments read once at construction.
 * GenerateResolveOptions times the whole step under the Gradle package-manager tag.
 */
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;

namespace Peldera.SourceResolver.Gradle.QuickResolution;

public sealed class GradleQuickResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IStoreScanFiles _storeScanFiles;
    private readonly IScanArguments _scanArguments;

    public GradleQuickResolveOptionsAnalyzer(IExecutionTimeCollector executionTimeCollector,
        IStoreScanFiles storeScanFiles, IScanArgumentsProvider scanArgumentsProvider)
    {
        _executionTimeCollector = executionTimeCollector;
        _storeScanFiles = storeScanFiles;
        // Scan arguments are fetched once here and reused for every later call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public bool IsQuickAnalyzer => true;

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory) => this._executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() =>
        {
            return GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory);
        }, "ResolveOptionsAnalyzerPM", new Dictionary<string, string>
        {
            { "PackageManager", "Gradle" }
        });

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var configuration = new DependencyResolutionConfiguration();
        // A deferred query: it is enumerated twice, once by the loop and again by Store, and the
        // pattern match runs each time.
        var lockFiles = relativeFilePaths
            .Where(s => Constants.LockFilePattern.IsMatchingAnyPattern(s));

        foreach (var lockFile in lockFiles)
        {
            // TryAdd keeps the first entry, so a path listed twice gets a single options object.
            configuration.FileResolveConfigurations.TryAdd(lockFile, new GradleQuickResolveOptions());
        }

        // Runs after the configuration is filled, even when no path matched.
        await this._storeScanFiles.Store(baseDirectory, this._scanArguments, lockFiles);

        return configuration;
    }
}

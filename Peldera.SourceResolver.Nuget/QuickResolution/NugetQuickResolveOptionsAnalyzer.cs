/*
 * Selects the files that quick NuGet resolution should handle and records them for the scan.
 * GenerateResolveOptions times the work under a package-manager label. The private method maps
 * each matching path to a new NugetQuickResolveOptions, which the resolver later requires, and
 * then passes the same paths to the scan-file store.
 */
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;

namespace Peldera.SourceResolver.Nuget.QuickResolution;

public sealed class NugetQuickResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IStoreScanFiles _storeScanFiles;
    private readonly IScanArguments _scanArguments;

    public NugetQuickResolveOptionsAnalyzer(IExecutionTimeCollector executionTimeCollector, IStoreScanFiles storeScanFiles,
        IScanArgumentsProvider scanArgumentsProvider)
    {
        _executionTimeCollector = executionTimeCollector;
        _storeScanFiles = storeScanFiles;
        // The scan arguments are fetched once here and reused on every Store call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public bool IsQuickAnalyzer => true;

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var pmDictionary = new Dictionary<string, string>() { { "PackageManager", nameof(Nuget) } };
        return _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM", pmDictionary);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        // This query is lazy, so if Store enumerates it, the pattern match runs a second time for
        // each path.
        var relativeFilesWithPath = relativeFilePaths.Where(s => Constants.DepsJsonFilePattern.IsMatchingAnyPattern(s));

        foreach (var relativeFilePath in relativeFilesWithPath)
        {
            // For a repeated path, TryAdd keeps the first entry instead of throwing.
            dependencyResolutionConfiguration.FileResolveConfigurations.TryAdd(relativeFilePath, new NugetQuickResolveOptions());
        }

        // Only matching files are stored; paths filtered out above are neither configured nor
        // stored.
        await _storeScanFiles.Store(baseDirectory, _scanArguments, relativeFilesWithPath);

        return dependencyResolutionConfiguration;
    }
}

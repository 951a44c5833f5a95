/*
 * Builds a resolution configuration that assigns deps.json options to each scanned file matching
 * the deps.json pattern. The public entry point wraps the work in the execution-time collector,
 * tagged as NuGet, so timing is recorded for the package manager. Matching relies only on the
 * relative paths and never reads the files or the base directory.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Nuget.DepsJson;

public sealed class DepsJsonResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public DepsJsonResolveOptionsAnalyzer(
        IExecutionTimeCollector executionTimeCollector)
    {
        _executionTimeCollector = executionTimeCollector;
    }

    public bool IsQuickAnalyzer => true;

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var tags = new Dictionary<string, string>
        {
            { "PackageManager", "Nuget" }
        };

        // The lambda defers the filtering until the collector invokes it, so the timing covers the
        // whole analysis.
        return _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory), "ResolveOptionsAnalyzerPM",
            tags);
    }

    private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string _)
    {
        DependencyResolutionConfiguration model = new();

        var supportedFiles = relativeFilePaths.Where(s =>
            Constants.DepsJsonFilePattern.IsMatchingAnyPattern(s));

        // An empty or non-matching input yields an empty configuration.
        foreach (var supportedFile in supportedFiles)
        {
            // TryAdd keeps the first entry if the same path appears twice, and each file gets its
            // own options instance.
            model.FileResolveConfigurations.TryAdd(supportedFile, new DepsJsonResolveOptions());
        }

        return model.ToTask();
    }
}

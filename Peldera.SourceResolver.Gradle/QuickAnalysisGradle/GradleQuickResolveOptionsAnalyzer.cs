/*
 * Builds the resolution configuration for the quick Gradle path. Every given path that matches the
 * lock-file pattern gets a new GradleQuickResolveOptions, and all other paths are ignored. The
 * work completes synchronously inside a task that the execution-time collector times under a
 * PackageManager tag of "Gradle". IsQuickAnalyzer reports true.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Gradle.QuickAnalysisGradle;

public sealed class GradleQuickResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public GradleQuickResolveOptionsAnalyzer(IExecutionTimeCollector executionTimeCollector)
    {
        _executionTimeCollector = executionTimeCollector;
    }

    
    public bool IsQuickAnalyzer => true;

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var tagsDictionary = new Dictionary<string, string>
        {
            { "PackageManager", "Gradle" }
        };
        
        return _executionTimeCollector
            .CollectExecutionTimeForPackageManagerAsync(
                () => GenerateResolveOptionsAnalyzer(relativeFilePaths), "ResolveOptionsAnalyzerPM", tagsDictionary);
    }

    private static Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths)
    {
        var resolveConfiguration = new DependencyResolutionConfiguration();
        foreach (var filePath in relativeFilePaths.Where(s => Constants.LockFilePattern.IsMatchingAnyPattern(s)))
        {
            // TryAdd means a path listed twice keeps its first entry instead of failing.
            resolveConfiguration.FileResolveConfigurations.TryAdd(filePath, new GradleQuickResolveOptions());
        }

        // The configuration is already complete here, so it is returned as a finished task.
        return resolveConfiguration.ToTask();
    }
}

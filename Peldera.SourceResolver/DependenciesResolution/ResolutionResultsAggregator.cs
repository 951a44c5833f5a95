/*
 * Builds the final scan result from the package managers' outputs. The public entry point runs the
 * work inside a span. It reads the scan path and arguments from the project context captured at
 * construction, then filters and tags each file's dependency results. It packages those results
 * with timing metadata and the analyzed file list, records the total dependency count as a root
 * diagnostic, and logs a completion summary.
 */
using System.Collections.Immutable;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class ResolutionResultsAggregator : IResolutionResultsAggregator
{
    private readonly IProjectContext _context;
    private readonly IExtendedLogger _logger;

    public ResolutionResultsAggregator(IProjectContextProvider projectContextProvider, IExtendedLogger logger)
    {
        // The context is read once, so every result this instance builds uses the same scan path
        // and arguments.
        _context = projectContextProvider.GetProjectContext();
        _logger = logger;
    }

    public SourceResolverResult BuildSourceResolverResult(IEnumerable<FileMetadata> analyzedFiles,
        IEnumerable<PackageManagerResolutionResults> results, DateTime startTime)
    {
        // The lambda's result is returned through the span named "ResolutionResultsAggregator".
        return _logger.CaptureSpan("ResolutionResultsAggregator",
            () =>
            {
                return ConstructSourceResolverResult(analyzedFiles, results, startTime);
            });
    }

    private SourceResolverResult ConstructSourceResolverResult(IEnumerable<FileMetadata> analyzedFiles,
        IEnumerable<PackageManagerResolutionResults> results, DateTime startTime)
    {
        var (scanPath, scanArguments) = _context;
        // Aggregation runs before the result is assembled, so the dev-dependency removal and test
        // tagging are already applied when dependencies are counted below.
        var dependencyResolutionResults = AggregateResults(results, scanArguments);
        
        // EndTime is taken in UTC, so startTime must also be UTC for the duration to be
        // meaningful. The cast throws if the context's arguments are not the concrete
        // ScanArguments type.
        var sourceResolverResult = new SourceResolverResult
        {
            ScanMetadata = new ScanMetadata
            {
                StartTime = startTime,
                EndTime = DateTime.UtcNow,
                ScanPath = scanPath,
                ScanArguments = (ScanArguments)scanArguments
            },
            AnalyzedFiles = analyzedFiles.ToImmutableList(),
            DependencyResolutionResults = dependencyResolutionResults
        };

        // Per-file counts are summed: files with 3 and 5 dependencies give 8, and no results give
        // 0.
        var dependenciesCount = sourceResolverResult.DependencyResolutionResults.Select(a => a.GetDependenciesCount()).Sum();
        // The "dependenciesFound" diagnostic records the summed dependency count.
        _context.GetRootDiagnosticsScope().AddDiagnosticNumericValue("dependenciesFound", dependenciesCount);

        _logger.Info($"Scan finished. [dependencies={dependenciesCount}, files analyzed={sourceResolverResult.AnalyzedFiles.Count}]", 
            new
            {
                ScanPath = scanPath,
                Arguments = scanArguments,
                Dependencies = dependenciesCount,
                FileCount = sourceResolverResult.AnalyzedFiles.Count
            });

        return sourceResolverResult;
    }

    private IReadOnlyCollection<DependencyResolutionResult> AggregateResults(IEnumerable<PackageManagerResolutionResults> results,
            IScanArguments scanArguments)
    {
        var dependencyAnalysisResults = new List<DependencyResolutionResult>();

        // Package managers that had nothing to do are skipped entirely.
        foreach (var packageManagerResults in results.Where(a => !a.HadNothingToDo))
        {
            // A null dependency list is treated as empty.
            foreach (var dependencyResults in packageManagerResults.DependencyResolutionResult.EmptyIfNull())
            {
                // Development dependencies are dropped before any count is taken, so they never
                // reach the logs or the total.
                if (scanArguments.IgnoreDevDependencies)
                {
                    dependencyResults.RemoveAllDependencies(d => d.IsDevelopment);
                }

                // The match ignores case, so "src/Tests/App.csproj" qualifies. Because tagging
                // runs after dev filtering, removed dependencies are never tagged.
                if (dependencyResults.PackageManagerFile.ToLower().Contains("test"))
                {
                    dependencyResults.GetDependencies().ForEach(d => d.IsTestDependency = true);
                }
                
                // A missing or failed package manager with zero dependencies is logged as a
                // warning but still kept. If it produced any dependencies, it falls through to the
                // normal info log.
                if (dependencyResults.DependencyResolverStatus
                    is DependencyResolverStatus.PackageManagerNotFound or
                    DependencyResolverStatus.PackageManagerFailed)
                {
                    if (dependencyResults.GetDependenciesCount() == 0)
                    {
                        _logger.Warning("Resolved 0 dependencies for manifest file [path="+dependencyResults.PackageManagerFile+"]", additionalInfo: packageManagerResults);
                        dependencyAnalysisResults.Add(dependencyResults);
                        continue;
                    }
                }
                _logger.Info($"Resolved {dependencyResults.GetDependenciesCount()} dependencies for file {dependencyResults.PackageManagerFile}. [Status={dependencyResults.DependencyResolverStatus}]");
                dependencyAnalysisResults.Add(dependencyResults);
            }
        }

        // Output order follows the input package managers, then each one's per-file results.
        return dependencyAnalysisResults;
    }
}

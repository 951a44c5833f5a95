/*
 * Collects a scan's output: metadata, analyzed files, per-manifest dependency results and
 * container results. The extension logs this output as two lines. The first carries the totals and
 * timing, with structured fields. The second gives the formatted duration, logged at error level
 * once the hours component reaches one.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models {
    public sealed class SourceResolverResult {
        public ScanMetadata ScanMetadata { get; set; }
        public IReadOnlyCollection<FileMetadata> AnalyzedFiles { get; set; } = new List<FileMetadata>();
        /// <summary>
        /// No default value, unlike AnalyzedFiles. LogResults dereferences this, ScanMetadata and
        /// ContainerResolutionResults, so all three must be set before logging.
        /// </summary>
        public IReadOnlyCollection<DependencyResolutionResult> DependencyResolutionResults { get; set; }
        [JsonConverter(typeof(ContainerResolutionResultConverter))]
        public ContainerResolutionResult ContainerResolutionResults { get; set; }
    }

    public static class SourceResolverResultExtensions {
        /// <summary>
        ///     Logs the results of the resolution.
        /// </summary>
        public static void LogResults(this SourceResolverResult result, IExtendedLogger logger) {
            // DateTime subtraction ignores Kind, so StartTime must also be UTC for the elapsed
            // time to be right.
            var endTime = System.DateTime.UtcNow;
            var estimate = endTime - result.ScanMetadata.StartTime;
            var analyzedFilesCount = result.AnalyzedFiles.Count;
            // Totals the dependencies across all manifest results, while the count below is simply
            // the number of manifest results.
            var dependenciesCount = result.DependencyResolutionResults
                .SelectMany(a => a.GetDependencies())
                .Count();
            var packageManagerFilesCount = result.DependencyResolutionResults.Count;
            var containerCount = result.ContainerResolutionResults.CountContainerPackages();
            var containerFilesCount = result.ContainerResolutionResults.ImagePaths.Count;
            // The anonymous object supplies structured fields alongside the message, including
            // each manifest's status joined with commas.
            logger.Info(
                $"Finished dependency resolution in {estimate.TotalMilliseconds:N}ms " +
                $"({analyzedFilesCount} analyzed files, {dependenciesCount} dependencies in {packageManagerFilesCount} manifest files " +
                $"and {containerCount} dependencies in {containerFilesCount} container files)", new {
                    result.ScanMetadata.ScanArguments.EnvironmentVariables,
                    ExcludePattern = result.ScanMetadata.ScanArguments.ExcludePatterns,
                    result.ScanMetadata.ScanArguments.ScanId,
                    analyzedFilesCount,
                    dependenciesCount,
                    packageManagerFilesCount,
                    containerCount,
                    containerFilesCount,
                    result.ScanMetadata.ScanPath,
                    startTime = result.ScanMetadata.StartTime,
                    endTime,
                    duration = estimate,
                    status = string.Join(
                            ",",
                            result.DependencyResolutionResults.Select(a => a.DependencyResolverStatus)
                        )
                }
            );

            // Milliseconds divided by 10 gives hundredths, so 83,456 ms prints as 00:01:23.45;
            // whole days are not shown.
            var formattedEstimate =
                $"The resolution took: {estimate.Hours:00}:{estimate.Minutes:00}:{estimate.Seconds:00}.{estimate.Milliseconds / 10:00}";
            // Duration() takes the absolute value, so the seconds figure is never negative.
            var finishInSecondsResolution = new {
                finishedInSeconds = estimate.Duration().TotalSeconds
            };
            // Uses the Hours component, not total hours; longer runs go to Error with a null
            // exception argument.
            if (estimate.Hours < 1) {
                logger.Info(formattedEstimate, finishInSecondsResolution);
            }
            else {
                logger.Error(formattedEstimate, null, finishInSecondsResolution);
            }
        }
    }
}

/*
 * Holds the outcome of a dependency resolution run (scan metadata, analyzed files and per-manifest
 * results) and adds an extension that logs a summary of it. LogResults derives elapsed time and
 * counts, then writes one structured finish message and one info line giving the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public sealed class SourceResolverResult
{
	public ScanMetadata ScanMetadata { get; set; } = new();

	public IReadOnlyCollection<FileMetadata> AnalyzedFiles { get; set; } = new List<FileMetadata>();

	public IReadOnlyCollection<DependencyResolutionResult> DependencyResolutionResults { get; set; } =
		new List<DependencyResolutionResult>();
}

public static class SourceResolverResultExtensions
{
	public static void LogResults(this SourceResolverResult result, IExtendedLogger logger)
	{
		// A run with no end time yet is measured up to the current UTC time.
		DateTime endTime = result.ScanMetadata.EndTime ?? DateTime.UtcNow;

		TimeSpan time = endTime - result.ScanMetadata.StartTime;

		int analyzedFilesCount = result.AnalyzedFiles.Count;

		// Totals the items every result returns, without removing duplicates across manifests.
		int dependenciesFound = result.DependencyResolutionResults
			.SelectMany(r => r.GetDependencies())
			.Count();

		int resolutionResultsCount = result.DependencyResolutionResults.Count;

		logger.FinishMessage(
			"dependency resolution",
			nameof(LogResults),
			$"Dependency resolution took {time.TotalMilliseconds:N}ms ({analyzedFilesCount} analyzed files, {dependenciesFound} dependencies " +
			$"in {resolutionResultsCount} manifest files)",
			new
			{
				result.ScanMetadata.ScanArguments.EnvironmentVariables,
				result.ScanMetadata.ScanArguments.ExcludePatterns,
				result.ScanMetadata.ScanArguments.ScanId,
				analyzedFilesCount,
				dependenciesFound,
				resolutionResultsCount,
				result.ScanMetadata.ScanPath,
				result.ScanMetadata.StartTime,
				endTime,
				time
			});

		// Milliseconds divided by 10 give hundredths: 1234 ms elapsed prints as 00:00:01.23.
		string message = $"The resolution took: {time.Hours:00}:{time.Minutes:00}:{time.Seconds:00}" +
		                 $".{time.Milliseconds / 10:00}";

		// Duration() makes the span non-negative, so a start time later than the end time still
		// logs a positive number of seconds.
		double duration = time.Duration().TotalSeconds;

		logger.Info(message, new { duration });
	}
}

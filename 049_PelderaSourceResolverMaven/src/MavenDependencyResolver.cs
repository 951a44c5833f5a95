/*
 * Resolves a single Maven manifest into dependency results, with two entry points that differ only
 * in the label of their logging span. When a settings file path is known, the Maven command
 * resolver runs first, and the native API resolution can replace its result through the span's
 * action callback. Without a settings file, only the native API runs. A MavenApiException from the
 * native API is logged as a warning, and whatever result was passed in is returned instead.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Maven.MavenApi;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenDependencyResolver(
    IMavenService mavenService,
    INativeMavenApiService nativeMavenApiService,
    IScanArgumentsProvider scanArgumentsProvider,
    IExtendedLogger logger,
    IExecutionTimeCollector executionTimeCollector,
    IDependencyResolutionService dependencyResolutionService)
    : IDependencyResolver
{
    private readonly IMavenService _mavenService = mavenService;
    private readonly INativeMavenApiService _nativeMavenApiService = nativeMavenApiService;
    /// <summary>
    /// Scan arguments are read once, when the resolver is built, not on each call.
    /// </summary>
    private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();
    private readonly IExtendedLogger _logger = logger;
    private readonly IExecutionTimeCollector _executionTimeCollector = executionTimeCollector;
    private readonly IDependencyResolutionService _dependencyResolutionService = dependencyResolutionService;

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
        => await _logger.CaptureSpanAsync(
            $"File: {relativeFilePath}",
            async () =>
            {
                return await Resolve(baseDirectory, relativeFilePath, resolveOptions, scope);
            },
            "MavenDependencyResolver: old tree");

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
        IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
        => await _logger.CaptureSpanAsync(
            $"File: {relativeFilePath}",
            async () =>
            {
                return await Resolve(baseDirectory, relativeFilePath, resolveOptions, scope);
            },
            "MavenDependencyResolver: new tree");

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // Metrics for both the command path and the native API path are collected in this child
        // scope.
        var mavenScope = scope.CreateChild("MavenPackageManagerMetrics");
        // Starts as an empty list, so a MavenApiException from the native API still yields an
        // empty, non-null result.
        IEnumerable<DependencyResolutionResult> result = new List<DependencyResolutionResult>();
        // For "/repo" and "app/pom.xml" this gives "/repo/app". For a root-level "pom.xml",
        // GetDirectoryName returns an empty string, which gives "/repo".
        var workingDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty);
        // Throws InvalidCastException if the caller passes options that are not
        // MavenResolveOptions.
        var options = (MavenResolveOptions)resolveOptions;

        if (options.ConfigFileFullPath is not null)
        {
            // The settings path is expressed relative to the manifest's folder; for example,
            // "/repo/settings.xml" seen from "/repo/app" becomes "../settings.xml".
            var pathSettingsFile = Path.GetRelativePath(workingDirectory, options.ConfigFileFullPath);

            var fallbackUsed = false;
            var mavenResult = await _logger.CaptureSpanAsync(
                "MavenCommandResolver",
                () => _mavenService.TryResolveDependencies(mavenScope, options, workingDirectory, relativeFilePath, pathSettingsFile),
                action: async action =>
                {
                    // The native API result is written into the captured result, and the flag
                    // records that this callback ran.
                    result = await RunMavenNativeApi(baseDirectory, relativeFilePath, result, mavenScope, options);
                    fallbackUsed = true;
                });

            // If the callback ran, its native API result wins over whatever the Maven command span
            // returned.
            return fallbackUsed ? result : mavenResult;
        }

        return await _logger.CaptureSpanAsync(
            "MavenNativeApi",
            () => RunMavenNativeApi(baseDirectory, relativeFilePath, result, mavenScope, options),
            "MavenDotNet");
    }

    /// <summary>
    /// Only MavenApiException is caught; any other exception propagates to the caller.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> RunMavenNativeApi(
        string baseDirectory,
        string relativeFilePath,
        IEnumerable<DependencyResolutionResult> result,
        IScanMetadataCollectionScope mavenScope,
        MavenResolveOptions options)
    {
        try
        {
            result = await _nativeMavenApiService.TryResolvePartialResults(baseDirectory, relativeFilePath, mavenScope, options.IgnorePrivateRepos);
        }
        catch (MavenApiException exception)
        {
            _logger.Warning(exception.Message, exception);
        }

        return result;
    }
}

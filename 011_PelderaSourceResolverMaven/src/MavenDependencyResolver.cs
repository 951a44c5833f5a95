/*
 * Entry point for resolving one pom.xml. Both public methods wrap the same private Resolve in a
 * logger span under their own name and differ only in parameter order. Resolve checks that the
 * options are Maven options, derives the working directory from the manifest's folder, opens a
 * child diagnostics scope and hands the work to the Maven service. If that throws and the scan
 * arguments allow partial results, the native Maven API service is asked for partial results
 * instead; otherwise the exception propagates.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Maven.MavenApi;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenDependencyResolver : IDependencyResolver
{
    private readonly IMavenService _mavenService;
    private readonly INativeMavenApiService _nativeMavenApiService;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public MavenDependencyResolver(
        IMavenService mavenService,
        INativeMavenApiService nativeMavenApiService,
        IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger)
    {
        _mavenService = mavenService;
        _nativeMavenApiService = nativeMavenApiService;
        // Scan arguments are fetched once here and reused by every Resolve call on this instance.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
    {
        return _logger.CaptureSpanAsync(nameof(ResolveDependencies), async () =>
            await Resolve(baseDirectory, relativeFilePath, resolveOptions, scope));
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        return _logger.CaptureSpanAsync(nameof(ResolveDependenciesNewTree), async () =>
            await Resolve(baseDirectory, relativeFilePath, resolveOptions, scope));
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // Guards the cast on the next line; MavenResolveOptionsAnalyzer produces options of this
        // type.
        Ensure.That("Resolve options are not from Maven", resolveOptions is MavenResolveOptions);
        var mavenResolveOptions = (MavenResolveOptions)resolveOptions;

        var fileConfigPath = mavenResolveOptions.ConfigFileFullPath;
        // Example: base /repo with app/core/pom.xml gives /repo/app/core; a root-level pom.xml has
        // an empty directory name, so the base directory itself is used, and a null directory name
        // is treated the same way.
        var workingDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? "");

        // Both the standard call and the fallback record their diagnostics into this child scope.
        var mavenScope = scope.StartNewScope("MavenDependencyResolution");
        try
        {
            return await _mavenService.TryResolveDependencies(
                mavenScope, mavenResolveOptions, workingDirectory, relativeFilePath, fileConfigPath);
        }
        catch (Exception) when (_scanArguments.ShouldResolvePartialResults)
        {
            // The exception filter is evaluated before unwinding, so when
            // ShouldResolvePartialResults is off the original exception propagates unchanged and
            // this fallback never runs.
            _logger.Info("MavenDependencyResolver could not resolve in standard way, working with fallback logic");
            return await _nativeMavenApiService.TryResolvePartialResults(baseDirectory, relativeFilePath, mavenScope);
        }
    }
}

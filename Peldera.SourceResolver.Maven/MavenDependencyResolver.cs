/*
 * Resolves the dependencies of one pom.xml manifest by driving a shared dependency resolution
 * service through one of two flows. When the options say to ignore private repositories, only the
 * native Maven API flow runs. Otherwise the Maven service runs first, and if partial results are
 * allowed, a failure other than InvalidFileException switches to the native API as a timed
 * fallback. Before each attempt the service is reset and primed, and afterwards the results are
 * read back from that same service.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Maven.MavenApi;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenDependencyResolver : IDependencyResolver
{
    [NotNull]
    private readonly IMavenService _mavenService;
    [NotNull]
    private readonly INativeMavenApiService _nativeMavenApiService;
    [NotNull]
    private readonly IScanArguments _scanArguments;
    [NotNull]
    private readonly IExtendedLogger _logger;
    [NotNull]
    private readonly IExecutionTimeCollector _executionTimeCollector;
    [NotNull] private readonly IDependencyResolutionService _dependencyResolutionService;
    [NotNull] private readonly IFileSystem _fileSystem;

    public MavenDependencyResolver(IMavenService mavenService,
        INativeMavenApiService nativeMavenApiService,
        IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IDependencyResolutionService dependencyResolutionService,
        IFileSystem fileSystem)
    {
        _mavenService = mavenService;
        _nativeMavenApiService = nativeMavenApiService;
        // Scan arguments are read once at construction and reused for every manifest this instance
        // resolves.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _dependencyResolutionService = dependencyResolutionService;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        return Resolve(baseDirectory, relativeFilePath, resolveOptions);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        // Only MavenResolveOptions carry the settings path and private-repository flag used below;
        // the check runs before the cast, which would otherwise fail for other option types.
        Ensure.That("Resolve options are not from Maven", resolveOptions is MavenResolveOptions);
        var options = (MavenResolveOptions)resolveOptions;
        string? pathSettingsFile = options.ConfigFileFullPath;
        // The working directory is the manifest's folder under the base directory, e.g. base
        // "/repo" and "api/pom.xml" give "/repo/api"; a null directory name falls back to the base
        // directory itself.
        var workingDirectory = _fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(relativeFilePath) ?? "");
        // Primes the shared service before any flow runs, so a flow that adds nothing still ends
        // with the unresolved status and this manifest's path.
        ResetDependencyResolution(relativeFilePath);
        if (options.IgnorePrivateRepos)
        {
            _logger.Info($"Skipping standard logic for manifest: {relativeFilePath}");
            await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => RunMavenNativeApi(options, baseDirectory, relativeFilePath),
                "DependencyResolver",
                relativeFilePath,
                "Maven");
        }
        else
        {
            try
            {
                // Each flow is wrapped so its duration is recorded under DependencyResolver for
                // this manifest and Maven.
                await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                    () => _mavenService.TryResolveDependencies(
                        _dependencyResolutionService,
                        options,
                        workingDirectory,
                        relativeFilePath,
                        pathSettingsFile),
                    "DependencyResolver",
                    relativeFilePath,
                    "Maven");
            }
            catch (Exception exception) when (_scanArguments.ShouldResolvePartialResults && exception is not InvalidFileException)
            {
                // Reached only when partial results are allowed and the failure is not an
                // InvalidFileException; other failures go to the next catch or propagate.
                _logger.Info("MavenDependencyResolver could not resolve in standard way, working with fallback logic", exception);
                // Clears whatever the failed standard attempt left in the service, so the
                // fallback's results are not mixed with it.
                ResetDependencyResolution(relativeFilePath);
                await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                    () => RunMavenNativeApi(options, baseDirectory, relativeFilePath),
                    "DependencyResolver",
                    relativeFilePath,
                    "Maven",
                    fallback:true);
            }
            catch (PackageManagerException)
            {
                // the Maven service has already set the status and message of the failure
            }
        }

        // Results are taken from the shared service that the flows filled, and ToArray
        // materializes them before returning.
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    /// <summary>
    /// Order matters: the reset comes first so the file, module type and status set afterwards are
    /// not wiped.
    /// </summary>
    private void ResetDependencyResolution(string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.DependencyResolver);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnResolvedDependencies);
    }

    /// <summary>
    /// Only MavenApiException is caught here; any other exception from the native API propagates to
    /// the caller.
    /// </summary>
    private async Task<bool> RunMavenNativeApi(MavenResolveOptions options, string baseDirectory, string relativeFilePath)
    {
        try
        {
            await _nativeMavenApiService.TryResolvePartialResults(
                _dependencyResolutionService,
                baseDirectory,
                relativeFilePath,
                options.IgnorePrivateRepos);
        }
        catch (MavenApiException exception)
        {
            // Records the failure on the shared service, so the returned results carry the
            // unresolved status and a message built from the API exception's text.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.UnResolvedDependencies);
            _dependencyResolutionService.SetMessage("Maven package manager failed - " + exception.Message);
            _logger.Warning(exception.Message, exception);
            return false;
        }

        return true;
    }
}

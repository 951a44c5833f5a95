/*
 * Resolves the Perl dependencies of one cpanfile or cpanfile.snapshot and reports the outcome
 * through a shared resolution service. Each call resets that service, tags it with the manifest
 * path and the Cpan module type, and then picks one outcome. It is skipped when the options target
 * another resolver, marked not installed when the Carton check failed, skipped for a snapshot that
 * has a cpanfile beside it, or otherwise handed to the Cpan service. Exceptions from that service
 * are caught and come back as a Failed result rather than propagating. Every call is timed under
 * the manifest path.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Cpan.Services;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Cpan;

public sealed class CpanDependencyResolver : IDependencyResolver
{
    private readonly ICpanService _cpanService;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// Started once in the constructor, and every resolve on this instance awaits the same task, so
    /// the Carton version check runs at most once per instance.
    /// </summary>
    private readonly Task<bool> _isInstalled;

    public CpanDependencyResolver(
        ICpanService cpanService,
        IDependencyResolutionService dependencyResolutionService,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IFileSystem fileSystem)
    {
        _cpanService = cpanService;
        _dependencyResolutionService = dependencyResolutionService;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _fileSystem = fileSystem;
        _isInstalled = _cpanService.IsInstalled();
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        return Resolve(baseDirectory, relativeFilePath, resolveOptions, service => service.EndDependencyResolution());
    }

    private Task<IEnumerable<DependencyResolutionResult>> Resolve(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        Func<IDependencyResolutionService, DependencyResolutionResult> endResolution)
    {
        // Wraps the whole resolution in a timer keyed by flow name, manifest path and package
        // manager.
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => TryResolve(baseDirectory, relativeFilePath, resolveOptions, endResolution),
            "DependencyResolver",
            relativeFilePath,
            "Cpan");
    }

    private async Task<IEnumerable<DependencyResolutionResult>> TryResolve(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        Func<IDependencyResolutionService, DependencyResolutionResult> endResolution)
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
        // The service is an instance field reused across calls, so state left by an earlier
        // manifest must be cleared before the new file and module type are recorded.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Cpan);
        // Both checks must hold: the options must be for Cpan and must name this resolver by the
        // same string it is registered under in CpanRegistrarModule.
        if (resolveOptions.DependencyType != DependencyType.Cpan ||
            resolveOptions.DependencyResolver != "CpanDependencyResolver")
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
            return endResolution(_dependencyResolutionService).ToArray();
        }

        // Awaiting the cached task costs nothing after the first call; false means that running
        // carton --version did not succeed.
        if (!await _isInstalled)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ResolverNotInstalled);
            _dependencyResolutionService.SetMessage("Carton is not available.");
            return endResolution(_dependencyResolutionService).ToArray();
        }

        // For baseDirectory /repo and relativeFilePath app/cpanfile.snapshot this gives
        // /repo/app/cpanfile.snapshot, working directory /repo/app and file name
        // cpanfile.snapshot.
        var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        var workingDirectory = _fileSystem.Path.GetDirectoryName(manifestFilePath)!;
        var manifestFileName = _fileSystem.Path.GetFileName(relativeFilePath);
        // Only a file named exactly cpanfile.snapshot, compared case-sensitively, is skipped, and
        // only when a cpanfile exists in the same directory; that cpanfile is resolved separately,
        // and in CpanService its run finds the snapshot and tries carton tree first.
        var isSnapshotWithHeavyDepCpanfile =
            manifestFileName == "cpanfile.snapshot" && _fileSystem.File.Exists(_fileSystem.Path.Combine(workingDirectory, "cpanfile"));

        // Success is set before the skip check and before the service runs; the later branches
        // overwrite it, so it stands only if resolution finishes without an exception.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ResolutionSucceed);
        if (isSnapshotWithHeavyDepCpanfile)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Skipped);
            _logger.Debug("Skipped file " + relativeFilePath);
            return endResolution(_dependencyResolutionService).ToArray();
        }

        try
        {
            await _cpanService.ResolveDependencies(_dependencyResolutionService, manifestFilePath);
        }
        catch (Exception exception)
        {
            // Any exception ends here as Failed with a generic message and is logged at Info
            // level, including the install and hierarchy exceptions that CpanService throws after
            // setting its own status and message.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            _dependencyResolutionService.SetMessage("Failed to resolve");
            _logger.Info("Failed to resolve " + relativeFilePath, exception);
        }

        return endResolution(_dependencyResolutionService).ToArray();
    }
}

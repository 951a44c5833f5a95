/*
 * Resolves one Poetry manifest or lock file into a dependency tree and turns the outcome into a
 * status result. ResolveDependencies times the work for each file.
 * BuildDependencyResolutionResults then resets the shared resolution service, screens the options
 * and hands resolving to the Poetry service. Last, it writes status, file and message into that
 * same service and ends the resolution. The service holds state across these calls, so the reset
 * must come first and EndDependencyResolution last for every result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Poetry.Services;

namespace Peldera.SourceResolver.Poetry;

public sealed class PoetryDependencyResolver : IDependencyResolver
{
    /// <summary>
    /// Passed into the Poetry service's resolve call and then used here to record the outcome, so
    /// both write into the same resolution state.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IPoetryService _poetryService;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public
        PoetryDependencyResolver(IDependencyResolutionService dependencyResolutionService,
                                 IPoetryService poetryService,
                                 IExtendedLogger logger,
                                 IExecutionTimeCollector executionTimeCollector)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _poetryService = poetryService;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
                                                                             string relativeFilePath,
                                                                             ResolveOptions resolveOptions)
    {
        // The as-cast gives a null environment for options of another type. That case never
        // reaches the Poetry service, because the build method returns early for it. Timing is
        // recorded under the flow name, the relative file path and the package manager label.
        return _executionTimeCollector
               .CollectExecutionTimeForManifestFileByFlowAsync(() =>
                                                                   BuildDependencyResolutionResults(resolveOptions,
                                                                       baseDirectory, relativeFilePath,
                                                                       (resolveOptions as PoetryResolveOptions)?.TargetExecutionEnvironment),
                                                               "DependencyResolver", relativeFilePath,
                                                               "Poetry");
    }

    private async Task<IEnumerable<DependencyResolutionResult>>
        BuildDependencyResolutionResults(ResolveOptions resolveOptions,
                                         string baseDirectory,
                                         string relativeFilePath,
                                         Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment executionEnvironment)
    {
        _logger.Info("Started Poetry ResolveDependencies");
        // Clears whatever an earlier call left in the shared service before anything is recorded
        // for this file.
        _dependencyResolutionService.ResetDependencyResolution();

        // Options from another package manager, or Poetry options with a different dependency
        // type, get an empty result and no status is set in the service.
        if (resolveOptions is not PoetryResolveOptions
            ||
            resolveOptions.DependencyType !=
            DependencyType.Poetry)
        {
            _logger.Debug("This project should not be resolved by Poetry");

            return new DependencyResolutionResult().ToArray();
        }

        // Set when the path is its own poetry.lock (see the options analyzer), so such an entry is
        // reported as Skip without calling the Poetry service.
        if (((PoetryResolveOptions)resolveOptions).FileShouldNotBeResolved)
        {
            return
                GetDependencyResolutionResult(DependencyResolverStatus.Skip, relativeFilePath).ToArray();
        }

        try
        {
            await _poetryService.ResolveDependencyTree((PoetryResolveOptions)resolveOptions, baseDirectory,
                relativeFilePath, _dependencyResolutionService, executionEnvironment);

            return GetDependencyResolutionResult(DependencyResolverStatus.Success, relativeFilePath)
                                              .ToArray();
        }
        catch (PackageManagerException exception)
        {
            // Package manager errors carry their own status, which is kept in the result. This
            // catch must stay before the general one, or that status would be lost.
            exception.Log(_logger);

            return GetDependencyResolutionResult(exception.Status, relativeFilePath, exception.Message)
                                              .ToArray();
        }
        catch (Exception e)
        {
            // Any other error becomes Failed, with the exception message as the result message.
            _logger.Warning(e.Message, e);

            return GetDependencyResolutionResult(DependencyResolverStatus.Failed, relativeFilePath, e.Message)
                .ToArray();
        }
    }

    /// <summary>
    /// Every status result is built here. It fills module type, status, file path and message (an
    /// empty string when there is none) into the shared service. EndDependencyResolution then
    /// produces the result, so the setters must run before it.
    /// </summary>
    private DependencyResolutionResult GetDependencyResolutionResult(DependencyResolverStatus
                                                                         dependencyResolverStatus,
        string manifestFileRelativePath, string? message = null)
    {
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PackageManager);
        _dependencyResolutionService.SetDependencyResolverStatus(dependencyResolverStatus);
        _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
        _dependencyResolutionService.SetMessage(message ?? string.Empty);

        return _dependencyResolutionService.EndDependencyResolution();
    }
}

/*
 * Turns one Go module manifest into a dependency resolution result. A graph generator service
 * produces text output, the parser feeds that text into the shared dependency resolution service,
 * and the resolver then ends the resolution in the new or old tree shape chosen by the scan
 * arguments. Failures in graph generation and parsing are caught and reported as results with a
 * status and message rather than rethrown. Each path that uses the resolution service resets it,
 * sets the manifest path and module type, sets a status and message, and only then ends the
 * resolution, so these calls must keep that order.
 */
using Peldera.SourceResolver.GoModules.GraphGenerator;
using Peldera.SourceResolver.GoModules.GraphParser;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesDependencyResolver : IDependencyResolver
{
    /// <summary>
    /// Stateful builder shared by every path in this class: it collects the manifest path, module
    /// type, message, status and parsed dependencies between a reset call and an end call. Because
    /// it carries state across calls, each path calls ResetDependencyResolution before setting
    /// anything.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;

    private readonly IGraphGeneratorService _graphGeneratorService;
    private readonly IGraphParserService _parserService;

    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public GoModulesDependencyResolver(
        IDependencyResolutionService dependencyResolutionService,
        IGraphGeneratorService graphGeneratorService,
        IScanArgumentsProvider scanArgumentsProvider,
        IGraphParserService parserService,
        IExtendedLogger logger)
    {
        _dependencyResolutionService = dependencyResolutionService;
        // Scan arguments are fetched once at construction and reused for every call, including the
        // new-tree and partial-results flags.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _graphGeneratorService = graphGeneratorService;
        _parserService = parserService;
        _logger = logger;
    }
    
    /// <summary>
    /// Both public entry points delegate to BuildResolutionResult and differ only in parameter
    /// order; the tree shape comes from the scan arguments, not from which entry point was called.
    /// </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
    {
        return BuildResolutionResult(scope, resolveOptions,baseDirectory, relativeFilePath);
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath) 
        => BuildResolutionResult(scope, resolveOptions, baseDirectory, relativeFilePath);

    private async Task<IEnumerable<DependencyResolutionResult>> BuildResolutionResult(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        _logger.Info("Started GoModules ResolveDependencies");

        // Options of another type, or Go options whose DependencyType is not GoModules, yield one
        // result built from default values, V2 when the new tree structure is on and V1 otherwise;
        // the resolution service is not touched on this path.
        if (resolveOptions is not GoModulesResolveOptions nugetResolveOptions ||
            resolveOptions.DependencyType != DependencyType.GoModules)
        {
            _logger.Error("This project should not be resolved by GoModules");
            return (_scanArguments.ShouldUseNewTreeStructure
                    ? (DependencyResolutionResult)new DependencyResolutionResultV2(default, default)
                    : new DependencyResolutionResultV1(default))
                .ToArray();
        }

        // The analyzer sets this flag when the entry is a go.sum whose own path equals the sibling
        // lock file path, so it is reported as ProjectCouldNotBeResolved instead of being scanned.
        if (nugetResolveOptions.FileShouldNotBeResolved)
        {
            return GetShouldNotBeResolvedResult(relativeFilePath).ToArray();
        }


        GraphGenerationResult? graphGenerationResult;

        try
        {
            graphGenerationResult = await _graphGeneratorService.GenerateDependenciesGraph(scope, baseDirectory, relativeFilePath, nugetResolveOptions);
        }
        catch (PrerequisiteException exception)
        {
            // A missing prerequisite is reported as EcosystemResolutionNotAvailable with its
            // message, and no fallback is tried for it.
            _logger.Error(exception.Message, exception);
            return GetNotAvailableResult(relativeFilePath, exception.Message).ToArray();
        }
        catch (Exception exception)
        {
            // Any other failure goes to the fallback only when partial results are allowed;
            // otherwise it ends as Failed with the exception message.
            if (!_scanArguments.ShouldResolvePartialResults)
            {
                _logger.Error(exception.Message, exception);
                return GetFailedResult(relativeFilePath, exception.Message).ToArray();
            }

            // The fallback catches its own failure and returns it as ExitCode 1, which the check
            // below turns into Failed.
            graphGenerationResult = await TryFallBackSystem(scope, baseDirectory, relativeFilePath);
        }
        
        
        // Null output or any non-zero exit code ends as Failed; for example a fallback that threw
        // returns ExitCode 1 and its exception message becomes the result message. The message is
        // null when the generation result itself is null.
        if (graphGenerationResult is null or { ExitCode: not 0 })
        {
            return GetFailedResult(relativeFilePath, graphGenerationResult?.ErrorMessage).ToArray();
        }

        // Parse failures do not escape: they are recorded on the service as Failed, and the
        // resolution is still ended and returned below.
        PopulateDependencyResolutionService(relativeFilePath, graphGenerationResult);

        return (_scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree())
            .ToArray();
    }

    /// <summary>
    /// Second attempt through the generator's fallback, without the Go resolve options. Exceptions
    /// are converted into a GraphGenerationResult with ExitCode 1 and the exception message, so the
    /// caller handles them like a failed command.
    /// </summary>
    private async Task<GraphGenerationResult> TryFallBackSystem(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath)
    {
        try
        {
            _logger.Info("GoModules could not resolve in standard way, working with fallback logic");

            return await _graphGeneratorService.GenerateDependenciesGraphFallback(scope, baseDirectory, relativeFilePath);
        }
        catch (Exception exception)
        {
            _logger.Error(exception.Message, exception);

            return new GraphGenerationResult
            {
                ErrorMessage = exception.Message,
                ExitCode = 1
            };
        }
    }

    /// <summary>
    /// Resets the service and sets the defaults before parsing, because ParseGraph adds
    /// dependencies straight into the service. The status is Partial when the graph came from the
    /// fallback and Full otherwise; if parsing throws, the status is set to Failed with the
    /// exception message.
    /// </summary>
    private void PopulateDependencyResolutionService(string relativeFilePath, GraphGenerationResult graphGenerationResult)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        SetDefaultResolutionValues(relativeFilePath);
        try
        {
            _parserService.ParseGraph(_dependencyResolutionService, graphGenerationResult.Output);
            _dependencyResolutionService.SetDependencyResolverStatus(graphGenerationResult.IsFallback
                ? DependencyResolverStatus.Partial
                : DependencyResolverStatus.Full);
        }
        catch (Exception exception)
        {
            _logger.Error(exception.Message, exception);
            _dependencyResolutionService.SetMessage(exception.Message);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
        }
    }

    /// <summary>
    /// Builds a ProjectCouldNotBeResolved result with no message, keeping the same reset, defaults,
    /// status, end order as the other result builders.
    /// </summary>
    private DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        SetDefaultResolutionValues(manifestFileRelativePath);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ProjectCouldNotBeResolved);
        return _scanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree();
    }

    /// <summary>
    /// Builds an EcosystemResolutionNotAvailable result carrying the prerequisite error message.
    /// </summary>
    private DependencyResolutionResult GetNotAvailableResult(string manifestFileRelativePath, string errorMessage)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        SetDefaultResolutionValues(manifestFileRelativePath);
        _dependencyResolutionService.SetMessage(errorMessage);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.EcosystemResolutionNotAvailable);
        return _scanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree();
    }

    /// <summary>
    /// Builds a Failed result; errorMessage is null when graph generation returned null.
    /// </summary>
    private DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string? errorMessage)
    {
        _dependencyResolutionService.ResetDependencyResolution();
            SetDefaultResolutionValues(manifestFileRelativePath);
            _dependencyResolutionService.SetMessage(errorMessage);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution()
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
    }

    /// <summary>
    /// Defaults shared by every result: the manifest path as the caller gave it, and the
    /// PackageManager module type.
    /// </summary>
    private void SetDefaultResolutionValues(string relativeFilePath)
    {
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PackageManager);
    }
}

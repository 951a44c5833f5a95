/*
 * Resolves the dependency tree of one Gradle build file and its modules, and returns one
 * DependencyResolutionResult per manifest. ResolveDependencies saves the build file's text and
 * rewrites it through a preprocessor. It then runs the normal flow, which asks the Gradle service
 * for the main tree and each module tree and turns each tree into a result through the shared,
 * stateful dependency resolution service. If that flow throws a PackageManagerException and
 * partial results are enabled, a fallback also saves the module and properties files. It then
 * either asks the mediator for Maven results or generates a fallback project and reruns tree
 * generation once. Saved file contents are written back in finally blocks.
 */
using System.IO.Abstractions;
using Autofac.Features.Indexed;
using JetBrains.Annotations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Enums;
using Peldera.SourceResolver.Gradle.Fallback;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.CrossPMCommunication;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using MediatR;
using MoreLinq;

namespace Peldera.SourceResolver.Gradle;

/// <summary>
/// Gradle implementation of IDependencyResolver; scan arguments, feature flags and the cancellation
/// context are read once in the constructor and reused by every call.
/// </summary>
[UsedImplicitly]
public sealed class GradleDependencyResolver : IDependencyResolver
{
    /// <summary>
    /// Stateful builder shared by all methods: every result here comes from a
    /// ResetDependencyResolution, setter calls and EndDependencyResolution sequence, so the setters
    /// called before End decide what that result carries.
    /// </summary>
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// Picked from the keyed index once at construction and used only to rewrite the main build
    /// file before Gradle runs.
    /// </summary>
    private readonly IPreProcessor _deprecatedMethodsPreProcessor;
    private readonly IGradleFallbackService _fallbackService;
    private readonly IGradleService _gradleService;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IFeatureFlags _featureFlags;
    private readonly IMediator _mediator;
    /// <summary>
    /// Its ScanCombinedCancellationToken is passed to every file read and write and to the mediator
    /// request below.
    /// </summary>
    private readonly CancellationTokenContext _cancellationToken;

    public GradleDependencyResolver(
        IGradleService gradleService,
        IGradleFallbackService fallbackService,
        IIndex<string, IPreProcessor> preProcessors,
        IScanArgumentsProvider scanArgumentsProvider,
        IDependencyResolutionService dependencyResolutionService,
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IFeatureFlagsProvider featureFlagsProvider,
        ICancellationTokenProvider cancellationTokenProvider,
        IMediator mediator)
    {
        _logger = logger;
        _gradleService = gradleService;
        _fallbackService = fallbackService;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _dependencyResolutionService = dependencyResolutionService;
        _fileSystem = fileSystem;
        // The keyed lookup uses nameof, so the preprocessor must be registered under the key
        // "DeprecatedMethodsPreProcessor".
        _deprecatedMethodsPreProcessor = preProcessors[nameof(DeprecatedMethodsPreProcessor)];
        _executionTimeCollector = executionTimeCollector;
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
        _mediator = mediator;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }
    
    
    /// <summary>
    /// Checks its inputs, then marks the build status as Incomplete and checks that Gradle is
    /// installed. It rewrites the build file, resolves the trees and turns any exception into a
    /// single failed result. The build file is restored whether resolution succeeds or fails.
    /// </summary>
    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath, ResolveOptions resolveOptions)
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
        // The cast further down depends on this check; other option types stop here.
        Ensure.That($"Must be of type {typeof(GradleResolveOptions)}", resolveOptions is GradleResolveOptions);

        // Maps full file path to the file's text before any rewrite; the finally blocks here and
        // in TryToFallback write these texts back.
        var originalContentOfFiles = new Dictionary<string, string>();
        var buildFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

        // Saves the file only if it exists; if it does not, no preprocessing happens and nothing
        // is restored below.
        await KeepBuildFile(originalContentOfFiles, buildFilePath);

        // Gradle runs in the build file's folder, e.g. base "/repo" and relative
        // "app/build.gradle" give "/repo/app/build.gradle" and working directory "/repo/app".
        var workingDirectory = _fileSystem.Path.GetDirectoryName(buildFilePath)!;

        // Status starts as Incomplete, so the early return for a missing Gradle yields an
        // Incomplete result for this file.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Gradle);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Incomplete);
        
        var gradleResolveOptions = (GradleResolveOptions) resolveOptions;
        var installationStatus = await
            _gradleService.IsInstalled(workingDirectory, gradleResolveOptions.UseGradleWrapper, 
                gradleResolveOptions.ExecutionEnvironment);
        // With neither Gradle nor the wrapper available, the method returns before the try block;
        // the build file has only been read, so nothing needs restoring.
        if (!installationStatus.GradleInstalled && !installationStatus.GradleWrapperInstalled)
        {
            _logger.Error("Gradle package manager is not installed", null);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        // There are scenarios where the gradle wrapper executable can be present in the project but the wrapper is not properly set up (no network connectivity). In this case, we would want to fallback on the gradle executable.
        gradleResolveOptions.UseGradleWrapper = installationStatus.GradleWrapperInstalled;

        try
        {
            if (originalContentOfFiles.TryGetValue(buildFilePath, out var buildFileContent))
            {
                // The rewritten text is written over the build file inside the try, so the finally
                // block below puts the original back.
                await ChangeTasksToUseDoLast(path: buildFilePath, fileContent: buildFileContent!);
            }

            return await GenerateDependencyTree(baseDirectory, workingDirectory, relativeFilePath,
                gradleResolveOptions, originalContentOfFiles);
        }
        catch (PackageManagerException pmException)
        {
            // A PackageManagerException supplies its own status instead of Failed.
            pmException.Log(_logger);
            _dependencyResolutionService.SetDependencyResolverStatus(pmException.Status);
            _dependencyResolutionService.SetMessage("Gradle package manager failed - " + pmException.Message);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }
        catch (Exception exception)
        {
            // Any other exception, including a second PackageManagerException from the fallback
            // rerun, ends as a Failed result.
            _logger.Warning("GradleDependencyResolver failed.", exception);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            _dependencyResolutionService.SetMessage("GradleDependencyResolver failed - " + exception.Message);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }
        finally
        {
            // Runs after both success and failure; the results have already been built, so this
            // only restores the user's file.
            if (originalContentOfFiles.TryGetValue(buildFilePath, out var originalContent))
            {
                await _fileSystem.WriteFileAsync(buildFilePath, originalContent, _cancellationToken.ScanCombinedCancellationToken);
            }
        }
    }

    /// <summary>
    /// Builds one result per tree, in input order. A failure while walking one tree gives that
    /// manifest a Failed result and the loop goes on, so the output count always equals the input
    /// count.
    /// </summary>
    private IEnumerable<DependencyResolutionResult> PopulateDependencyResolutionService(
        IEnumerable<DependencyServiceResolutionResult<IGradleTextTreeRow>> dependenciesListResults)
    {
        var results = new List<DependencyResolutionResult>();
        foreach (var (treeRows, isPartialResult, manifestFileRelativePath) in dependenciesListResults)
        {
            try
            {
                // we will have one resolution per module plus one for the main gradle
                _dependencyResolutionService.ResetDependencyResolution();
                _dependencyResolutionService.SetPackageManagerFile(manifestFileRelativePath);
                _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Gradle);
                // A partial tree from Gradle gives CompleteWithPartialDependencies, a full one
                // Complete.
                var status = isPartialResult
                    ? DependencyResolverStatus.CompleteWithPartialDependencies
                    : DependencyResolverStatus.Complete;
                _dependencyResolutionService.SetDependencyResolverStatus(status);
                // Walks the text tree rows and feeds each dependency into the shared service,
                // filling the result that EndDependencyResolution returns next.
                TextTreeDependencyResolver<IGradleTextTreeRow>.ResolveTreeDependencies(treeRows,
                    _dependencyResolutionService);
                results.Add(_dependencyResolutionService.EndDependencyResolution());
            }
            catch (Exception exception)
            {
                _logger.Warning($"GradleDependencyResolver failed to build dependency tree for: {manifestFileRelativePath}.", exception);
                // Overrides the Complete or partial status set above; the manifest path set before
                // the failure stays on the result.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                _dependencyResolutionService.SetMessage("GradleDependencyResolver failed - " + exception.Message);
                results.Add(_dependencyResolutionService.EndDependencyResolution());
            }
        }
        return results;
    }
    
    /// <summary>
    /// Times the normal flow; on a PackageManagerException it switches to the fallback only when
    /// partial results are enabled and this is not already a fallback run. TryToFallback calls back
    /// with isFallback true, so the recursion stops after one rerun and a second failure
    /// propagates. Other exception types always propagate.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> GenerateDependencyTree(string projectDirectory,
        string workingDirectory, string relativeFilePath, GradleResolveOptions resolveOptions,
        Dictionary<string, string> originalContentOfFiles, bool isFallback = false)
    {
        try
        {
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => TryNormalFlow(workingDirectory, resolveOptions), "DependencyResolver",
                relativeFilePath, "Gradle");
        }
        catch (PackageManagerException exception) when (_scanArguments.ShouldResolvePartialResults && !isFallback)
        {
            _logger.Info(
                "GradleDependencyResolver failed while trying to resolve dependencies in standard way, working with fallback logic",
                exception);
            return await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => TryToFallback(projectDirectory, workingDirectory, relativeFilePath, resolveOptions, originalContentOfFiles),
                "DependencyResolver",
                relativeFilePath, "Gradle", fallback: true);
        }
    }
    
    /// <summary>
    /// Resolves the main tree first and then each module in order, one at a time, so the result
    /// list starts with the main manifest and follows the module order.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> TryNormalFlow(
        string workingDirectory, GradleResolveOptions resolveOptions)
    {
        var gradleResults = new List<DependencyServiceResolutionResult<IGradleTextTreeRow>>();
        var (mainTree, isPartialResult) =
            await _gradleService.ResolveDependencies(workingDirectory, resolveOptions.ExecutionEnvironment,
                resolveOptions.UseGradleWrapper);

        gradleResults.Add(new DependencyServiceResolutionResult<IGradleTextTreeRow>
        {
            Dependencies = mainTree,
            IsPartialResult = isPartialResult,
            ManifestFileRelativePath = resolveOptions.MainGradle
        });

        foreach (var module in resolveOptions.Modules)
        {
            var (tree, isPartialResultModule) =
                await _gradleService.ResolveModuleDependencies(workingDirectory, module.Name,
                    resolveOptions.ExecutionEnvironment, resolveOptions.UseGradleWrapper);
            // An empty module tree is only logged; it is still added, so that module gets a
            // Complete result with no dependencies.
            if (tree.IsNullOrEmpty())
            {
                _logger.Info($"Resolved 0 dependencies for module {module.Name}");
            }
            gradleResults.Add(new DependencyServiceResolutionResult<IGradleTextTreeRow>
            {
                Dependencies = tree,
                IsPartialResult = isPartialResultModule,
                ManifestFileRelativePath = module.ManifestFile
            });
        }
        return PopulateDependencyResolutionService(gradleResults);
    }
    
    /// <summary>
    /// Saves module and properties files, then takes the Maven path or the regenerated-project
    /// path, and always writes every saved file back in the finally block.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> TryToFallback(string projectDirectory, string workingDirectory,
        string relativeFilePath, GradleResolveOptions resolveOptions, Dictionary<string, string> originalContentOfFiles)
    {
        try
        {
            // We keep the build files we are going to change
            var keepFileTasks = new List<Task>
            {
                KeepModuleFiles(originalContentOfFiles, projectDirectory, resolveOptions.Modules),
                KeepPropertiesFile(originalContentOfFiles, projectDirectory)
            };
            await Task.WhenAll(keepFileTasks);
            
            // maven fallback
            var results = new List<DependencyResolutionResult>();
            // Taken only when the Maven template flag is on and the project is not Android; it
            // returns Maven results without running Gradle again.
            if (_featureFlags.MavenTemplateEnabled && !await _fallbackService.IsAndroidProject(workingDirectory))
            {
                await _fallbackService.GenerateFallbackMaven(projectDirectory, workingDirectory, resolveOptions.Modules);
                
                // Main manifest first, then each module, mirroring the order of the normal flow.
                var mainGradleResult = await GetMavenApiResults(workingDirectory, resolveOptions.MainGradle);
                results.Add(mainGradleResult);

                foreach (var module in resolveOptions.Modules)
                {
                    // Module folder under the project, e.g. "/repo" with "lib/build.gradle" gives
                    // "/repo/lib"; a manifest with no folder part maps to the project directory
                    // itself.
                    var modWorkingDir = _fileSystem.Path.Combine(projectDirectory, _fileSystem.Path.GetDirectoryName(module.ManifestFile) ?? string.Empty);
                    var moduleResult = await GetMavenApiResults(modWorkingDir, module.ManifestFile);
                    results.Add(moduleResult);
                }
                
                return results;
            }
            
            // run gradle commands fallback
            await _fallbackService.GenerateFallbackProject(projectDirectory, workingDirectory, resolveOptions.Modules);
            results = (await GenerateDependencyTree(projectDirectory, workingDirectory, relativeFilePath,
                resolveOptions, originalContentOfFiles, isFallback: true)).ToList(); 
            // Trees from the regenerated project are all marked partial, even where Gradle
            // reported them as complete.
            results.ForEach(x => x.DependencyResolverStatus = DependencyResolverStatus.CompleteWithPartialDependencies);
            
            return results;
        }
        finally
        {
            // Restores every saved file, the main build file included, concurrently;
            // ResolveDependencies then writes the main build file once more.
            var writeTasks = new List<Task>();
            foreach (var (filePath , fileContent) in originalContentOfFiles)
            {
                writeTasks.Add(_fileSystem.WriteFileAsync(filePath, fileContent, _cancellationToken.ScanCombinedCancellationToken));
            }
            await Task.WhenAll(writeTasks);
        }
    }
    
    /// <summary>
    /// Sends a Maven request for the folder and keeps only the first result; First throws if the
    /// handler returns none.
    /// </summary>
    private async Task<DependencyResolutionResult> GetMavenApiResults(string workingDirectory, string manifest)
    {
        var result = (await _mediator.Send(new NativeMavenApiRequest(workingDirectory, ResolvingModuleType.Gradle),
            _cancellationToken.ScanCombinedCancellationToken)).First();
        SetDependencyResolutionProperties(result, manifest);
        return result;
    }
    
    /// <summary>
    /// Relabels the Maven result as a partial Gradle result for the given manifest, so the caller
    /// cannot tell it from a Gradle fallback result by these fields.
    /// </summary>
    private static void SetDependencyResolutionProperties(DependencyResolutionResult result, string manifestFile)
    {
        result.DependencyResolverStatus = DependencyResolverStatus.CompleteWithPartialDependencies;
        result.PackageManagerFile = manifestFile;
        result.ResolvingModuleType = ResolvingModuleType.Gradle;
    }
    
    private async Task ChangeTasksToUseDoLast(string path, string fileContent)
    {
        // The preprocessor returns the rewritten text; if it returns null or empty, the file is
        // left untouched.
        fileContent = _deprecatedMethodsPreProcessor.PreProcess(fileContent);

        if (!fileContent.IsNullOrEmpty())
        {
            await _fileSystem.WriteFileAsync(path, fileContent, _cancellationToken.ScanCombinedCancellationToken);
        }
    }
    
    /// <summary>
    /// Reads each distinct module manifest concurrently; Distinct keeps modules that share a
    /// manifest from being read twice.
    /// </summary>
    private async Task KeepModuleFiles
        (IDictionary<string, string> originalFiles, string projectDirectory, IEnumerable<GradleModule> modules)
    {
        // We keep the unchanged build files to be restored later
        var parallelTasks = 
            modules.Select(module => _fileSystem.Path.Combine(projectDirectory, module.ManifestFile)).Distinct()
                .ToDictionary(filePath => filePath, 
                    filePath => _fileSystem.ReadFileAsync(filePath, _logger, _cancellationToken.ScanCombinedCancellationToken));
        await Task.WhenAll(parallelTasks.Select(x => x.Value));
        // Result does not block here because WhenAll has already completed every read.
        parallelTasks.ForEach(t => originalFiles.Add(t.Key, t.Value.Result!));
    }
    
    private async Task KeepPropertiesFile(IDictionary<string, string> originalFiles, string projectDirectory)
    {
        // Only gradle.properties in the project root is saved; it is skipped when absent.
        var filePath = _fileSystem.Path.Combine(projectDirectory, "gradle.properties");
        if (_fileSystem.File.Exists(filePath))
        {
            originalFiles.Add(filePath,
                await _fileSystem.ReadFileAsync(filePath, _logger, _cancellationToken.ScanCombinedCancellationToken));
        }
    }
    
    private async Task KeepBuildFile(IDictionary<string, string> originalFiles, string fullFilePath)
    {
        // An empty path or a missing file leaves the dictionary unchanged.
        if (!string.IsNullOrEmpty(fullFilePath) && _fileSystem.File.Exists(fullFilePath))
        {
            originalFiles.Add(fullFilePath,
                await _fileSystem.ReadFileAsync(fullFilePath, _logger, _cancellationToken.ScanCombinedCancellationToken));
        }
    }
}

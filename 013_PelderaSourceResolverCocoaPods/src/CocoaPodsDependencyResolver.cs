/*
 * Resolves one CocoaPods manifest into a dependency graph. Both public entry points wrap the same
 * private Resolve in a logging span and an execution-time measurement. Resolve checks the options,
 * then resets and labels the shared IDependencyResolutionService. It confirms that the pod tool
 * can be run, obtains a Podfile.lock (running pod install when no lock path was supplied), parses
 * it with IPodfileLockParser and feeds every pod and parent-child edge into the service. Failures
 * while producing or reading the lock are recorded on the service as AnalyzerFailed instead of
 * being thrown, and the ShouldUseNewTreeStructure scan argument picks the result shape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CocoaPods.CommandExecutor;
using Peldera.SourceResolver.CocoaPods.Parser;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.CocoaPods
{
    public sealed class CocoaPodsDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Holds the per-file resolution state. Resolve resets it first, and EndResolution turns
        /// what was added into the result.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly ICocoaPodsCommandExecutor _cocoaPodsCommandExecutor;
        private readonly IPodfileLockParser _podfileLockParser;
        /// <summary>
        /// Read once from the provider at construction. Its ShouldUseNewTreeStructure flag decides
        /// the result shape in both the early-return path and EndResolution.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public CocoaPodsDependencyResolver(IDependencyResolutionService dependencyResolutionService,
                                           ICocoaPodsCommandExecutor cocoaPodsCommandExecutor,
                                           IScanArgumentsProvider scanArgumentsProvider,
                                           IPodfileLockParser podfileLockParser,
                                           IExtendedLogger logger,
                                           IExecutionTimeCollector executionTimeCollector)
        {
            _dependencyResolutionService = dependencyResolutionService;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _cocoaPodsCommandExecutor = cocoaPodsCommandExecutor;
            _podfileLockParser = podfileLockParser;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
                                                                                       string relativeFilePath,
                                                                                       ResolveOptions resolveOptions,
                                                                                       IScanMetadataCollectionScope scope)
        {
            // The span is labelled with the file path, and the timing is recorded under the flow
            // name "DependencyResolver" for the CocoaPods module.
            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () =>
                                        _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                                         () => Resolve(resolveOptions, baseDirectory, relativeFilePath),
                                         "DependencyResolver",
                                         relativeFilePath,
                                         ResolvingModuleType.CocoaPods.ToString(),
                                        false), "CocoaPodsDependencyResolver: old tree");
        }

        /// <summary>
        /// Does the same work as ResolveDependencies, and only the span label differs. The tree
        /// shape still comes from the scan arguments, not from which entry point was called.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () =>
                                        _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                                         () => Resolve(resolveOptions, baseDirectory, relativeFilePath),
                                         "DependencyResolver",
                                         relativeFilePath,
                                         ResolvingModuleType.CocoaPods.ToString(),
                                         false), "CocoaPodsDependencyResolver: new tree");
        }

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            // The pattern match both casts and guards. Options of another type, or CocoaPods
            // options with a different DependencyType, get an empty result in the configured shape
            // with null contents, and the shared service is left untouched.
            if (resolveOptions is not CocoaPodsResolveOptions options || resolveOptions.DependencyType != DependencyType.CocoaPods)
            {
                _logger.Debug("This project should not be resolved by CocoaPods");
                return _scanArguments.ShouldUseNewTreeStructure ? new DependencyResolutionResultV2(null, null).ToArray() : new DependencyResolutionResultV1(null).ToArray();
            }

            // The reset comes before the labelling calls so that the file path and module type
            // apply to a fresh resolution.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.CocoaPods);

            // A Podfile.lock that arrives as its own entry is only marked IgnoredFile. Lock
            // content is reached through the LockFile option of a Podfile entry.
            if (ShouldIgnoreFile(relativeFilePath))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.IgnoredFile);
                
                return EndResolution().ToArray();
            }

            // Throws PrerequisiteException with MissingPrerequisite when pod cannot be run. It is
            // not caught here, so it leaves Resolve before EndResolution. The check runs even when
            // an existing lock file would only be parsed.
            await CheckIfAvailable();
            await GetResults(baseDirectory, relativeFilePath, options);
            return EndResolution().ToArray();
        }

        /// <summary>
        /// Compares only the file name, case-insensitively, so a Podfile.lock in any directory
        /// matches.
        /// </summary>
        private static bool ShouldIgnoreFile(string fullFilePath)
        {
            return Path.GetFileName(fullFilePath).EqualsIgnoreCase(Constants.LockFileName);
        }

        private async Task GetResults(string baseDirectory, string relativeFilePath, CocoaPodsResolveOptions resolveOptions)
        {
            // Stays empty if GeneratePodfile throws, and that skips parsing below.
            var podfileLockPath = string.Empty;

            try
            {
                // Exceptions from pod install, including InstallDependenciesFailureException on a
                // non-zero exit, become AnalyzerFailed plus a message, so Resolve still returns a
                // result.
                podfileLockPath = await GeneratePodfile(baseDirectory, relativeFilePath, resolveOptions);
            }
            catch (Exception e)
            {
                _logger.Warning(e.Message, e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.AnalyzerFailed);
                _dependencyResolutionService.SetMessage($"CocoaPodsDependencyResolver failed - {e.Message}");
            }

            if (!string.IsNullOrEmpty(podfileLockPath))
            {
                PopulateDependencyResolutionService(podfileLockPath);
            }
        }

        private async Task<string> GeneratePodfile(string baseDirectory, string relativeFilePath, CocoaPodsResolveOptions resolveOptions)
        {
            // A Podfile at the root has an empty directory name, and Path.Combine(baseDirectory,
            // "") gives baseDirectory itself.
            var manifestFileDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty);
            string podfileLockPath;

            // An empty LockFile means the analyzer found no Podfile.lock beside the Podfile. pod
            // install runs in that directory, and the lock it writes there is the one read.
            if (string.IsNullOrEmpty(resolveOptions.LockFile))
            {
                await _cocoaPodsCommandExecutor.GeneratePodfileLock(manifestFileDirectory);
                podfileLockPath = Path.Combine(manifestFileDirectory, Constants.LockFileName);
            }
            else
            {
                // Path.Combine returns LockFile unchanged when it is rooted, which the analyzer's
                // full path is whenever baseDirectory is rooted.
                podfileLockPath = Path.Combine(baseDirectory, resolveOptions.LockFile);
            }

            return podfileLockPath;
        }

        private async Task CheckIfAvailable()
        {
            if (!await _cocoaPodsCommandExecutor.IsCocoaPodsAvailable())
            {
                throw new PrerequisiteException("CocoaPods is not available", ResolvingModuleType.CocoaPods, DependencyResolverStatus.MissingPrerequisite);
            }
        }

        /// <summary>
        /// Reading, parsing and adding share one catch. A missing file, a malformed line or a child
        /// name absent from the pod list sets AnalyzerFailed, and Success is set only after every
        /// step has finished.
        /// </summary>
        private void PopulateDependencyResolutionService(string podfileLockPath)
        {
            try
            {
                var podfileLockContentContent = File.ReadAllText(podfileLockPath);
                var resolvedDependencies = _podfileLockParser.ParsePodfileLock(podfileLockContentContent);
                AddDependenciesToResolutionService(resolvedDependencies);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            }
            catch (Exception e)
            {
                _logger.Warning(e.Message, e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.AnalyzerFailed);
                _dependencyResolutionService.SetMessage($"CocoaPodsDependencyResolver failed - {e.Message}");
            }
        }

        /// <summary>
        /// Keys are the parser's colon-joined pod names. Each pod is added and then linked to each
        /// child whose name is also a key, and a child without an entry gets no edge.
        /// </summary>
        private void AddDependenciesToResolutionService(IDictionary<string, ResolvedDependencyV2> resolvedDependencies)
        {
            foreach (var (_, resolvedDependency) in resolvedDependencies)
            {
                var resolvedDependencyChildren = resolvedDependency.Children;
                _dependencyResolutionService.AddDependency(resolvedDependency);

                resolvedDependencyChildren.ForEach(child =>
                {
                    resolvedDependencies.TryGetValue(child.Name, out var resolvedChildDependency);
                    
                    if (resolvedChildDependency != null)
                    {
                        _dependencyResolutionService.AddChildDependency(resolvedDependency, resolvedChildDependency);
                    }
                });
            }
        }
        
        /// <summary>
        /// Chooses the new-tree or old-tree finish on the same flag that shapes the early empty
        /// result in Resolve.
        /// </summary>
        private DependencyResolutionResult EndResolution()
        {            
            return _scanArguments.ShouldUseNewTreeStructure 
                ? _dependencyResolutionService.EndDependencyResolution() 
                : _dependencyResolutionService.EndDependencyResolutionOldTree();
        }
    }
}

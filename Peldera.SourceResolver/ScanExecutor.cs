/*
 * Runs one scan of a project folder and produces a SourceResolverResult. ScanProjectAsync reads
 * the project path and arguments from the project context provider. It either returns a result the
 * resolver checker supplies as JSON, or runs three timed steps in order: folder analysis collects
 * file metadata, the configuration generator turns that metadata into per-manifest resolving
 * configurations, and dependency resolution processes them. Manifests are grouped by dependency
 * type; groups run concurrently while the manifests inside a group run one after another, and a
 * manifest that throws yields an error result instead of failing the scan. The aggregator then
 * combines metadata, resolution results and start time.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.FingerprintsParser;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PredictScanTime;
using Peldera.SourceResolver.ScaResolverResults;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Has only a protected constructor, so a derived type supplies the concrete instance; every
    /// collaborator is injected and kept in a readonly field.
    /// </summary>
    public abstract class ScanExecutor : IScanExecutor
    {
        private readonly IExtendedLogger _logger;
        private readonly IFolderAnalyzer _folderAnalyzer;
        private readonly IScaResolverChecker _scaResolverChecker;
        private readonly IPredictScanTimeService _predictScanTimeService;
        private readonly IProjectContextProvider _projectContextProvider;
        private readonly IResolutionResultsAggregator _resultsAggregator;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IDependencyResolvingService _dependencyResolvingService;
        private readonly IResolutionConfigurationGenerator _configurationGenerator;
        private readonly IDependencyResolutionConfigurationManager _configurationManager;
        private readonly IFingerprintsFileParser _fingerprintsFileParser;

        protected ScanExecutor(IExtendedLogger logger,
            IFolderAnalyzer folderAnalyzer, IScaResolverChecker scaResolverChecker,
            IPredictScanTimeService predictScanTimeService, IProjectContextProvider projectContextProvider,
            IResolutionResultsAggregator resultsAggregator, IExecutionTimeCollector executionTimeCollector,
            IDependencyResolvingService dependencyResolvingService,
            IResolutionConfigurationGenerator configurationGenerator, IDependencyResolutionConfigurationManager configurationManager,
            IFingerprintsFileParser fingerprintsFileParser)
        {
            _logger = logger;
            _folderAnalyzer = folderAnalyzer;
            _scaResolverChecker = scaResolverChecker;
            _predictScanTimeService = predictScanTimeService;
            _resultsAggregator = resultsAggregator;
            _configurationManager = configurationManager;
            _fingerprintsFileParser = fingerprintsFileParser;
            _executionTimeCollector = executionTimeCollector;
            _projectContextProvider = projectContextProvider;
            _configurationGenerator = configurationGenerator;
            _dependencyResolvingService = dependencyResolvingService;
        }

        public async Task<SourceResolverResult> ScanProjectAsync()
        {
            // Captured before the context lookup and every step below, so the time handed to the
            // aggregator covers the whole scan.
            var startTime = DateTime.UtcNow;

            var (projectPath, scanArguments) = _projectContextProvider.GetProjectContext();

            // The logged exclude patterns are the built-in defaults or an empty pattern, depending
            // on OverrideDefaultExcludePattern; user-supplied patterns appear only inside
            // ScanArguments.
            _logger.Info("Starting project folder scan", new
            {
                ProjectPath = projectPath,
                ExcludePatterns = GetAdditionalScanExcludePattern(scanArguments),
                ScanArguments = scanArguments
            });

            // Any non-blank string returned here is treated as a complete serialized
            // SourceResolverResult and ends the scan early; a null, empty or whitespace-only value
            // falls through to the full analysis.
            var checkDormeViaResolver = await _scaResolverChecker.CheckIfItComesFromScaResolver(projectPath);

            if(!string.IsNullOrWhiteSpace(checkDormeViaResolver))
            {
               var result = JsonConvert.DeserializeObject<SourceResolverResult>(checkDormeViaResolver);

                // Written only on this early-return path: a count of 1 when the deprecated
                // configuration file flag is set and 0 otherwise, tagged with the project, scan
                // and tenant identifiers and the flag itself.
                _logger.WriteMetric(new ExtendedMetric("UsingDeprecatedConfiguration")
                {
                    Value = scanArguments.UsingDeprecatedConfigurationIni ? 1 : 0,
                    Type = MetricType.Count,
                    Dimensions = new Dictionary<string, string>()
                    {
                        { "ProjectId", scanArguments.ProjectId.ToString()! },
                        { "ScanId", scanArguments.ScanId.ToString()! },
                        { "TenantId", scanArguments.TenantId! },
                        { "UsingDeprecatedConfigurationIni", scanArguments.UsingDeprecatedConfigurationIni.ToString() }
                    }
                });

                return result!;
            }
            
            // Each step is timed by the collector under its own label, and each step's output is
            // the next step's input, so the three must run in this order.
            var fileMetadata = await _executionTimeCollector.CollectExecutionTimeAsync(() => FolderAnalyzerStep(scanArguments), "FolderAnalyzer");

            var manifestConfigurations = await _executionTimeCollector.CollectExecutionTimeAsync(() => _configurationGenerator.GetConfigurationsForManifestFiles(fileMetadata), "ResolveOptionsAnalyzer");

            var scanResults = await _executionTimeCollector.CollectExecutionTimeAsync(() => ResolveProjectDependencies(manifestConfigurations, scanArguments), "DependencyResolver");

            // Receives the startTime captured at entry rather than the moment resolution finished.
            return _resultsAggregator.BuildSourceResolverResult(fileMetadata, scanResults, startTime);
        }

        private static readonly ScanFilePattern AdditionalScanExcludePattern = new ScanFilePattern(
            $"*{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}*",
            $"*{Path.DirectorySeparatorChar}bower_components{Path.DirectorySeparatorChar}*",
            $"*.cxsca.configurations*",
            $"*{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}*",
            $"*{Path.DirectorySeparatorChar}vendor{Path.DirectorySeparatorChar}*",
            $"*{Path.DirectorySeparatorChar}Carthage{Path.DirectorySeparatorChar}*"
        );

        /// <summary>
        /// Returns a new empty pattern when the arguments ask to override the defaults, otherwise
        /// the shared static instance; user exclusions are not merged here but passed separately by
        /// FolderAnalyzerStep.
        /// </summary>
        private static ScanFilePattern GetAdditionalScanExcludePattern(IScanArguments scanArguments)
        {
            return scanArguments.OverrideDefaultExcludePattern ? new() : AdditionalScanExcludePattern;
        }


        private async Task<IEnumerable<FileMetadata>> FolderAnalyzerStep(IScanArguments scanArguments)
        {
            // Three patterns go to the analyzer: the default or empty exclusions, the user's
            // exclusions (an empty pattern when none were given), and an include pattern built
            // from the files the configured resolvers require.
            FolderAnalyzerParameters analyzerParameters = new FolderAnalyzerParameters
            {
                ExcludePattern = GetAdditionalScanExcludePattern(scanArguments),
                UserExcludePattern = scanArguments.ExcludePatterns ?? new ScanFilePattern(),
                IncludePattern = _configurationManager.GetAllResolverRequiredFilesPattern()
            };

            return await _folderAnalyzer.CollectFileMetadata(analyzerParameters);
        }

        private async Task<List<PackageManagerResolutionResults>> ResolveProjectDependencies(IEnumerable<ManifestResolvingConfiguration> manifestConfigurations, IScanArguments scanArguments)
        {
            // One group per dependency type; for example, two manifests of one type and one of
            // another produce two groups.
            var groupByPackageManagerManifests = manifestConfigurations.GroupBy(p => p.ResolveOptions.DependencyType);
            
            var packageManagerActions = new List<Task<List<PackageManagerResolutionResults>>>();

            // Every group's task is started before any is awaited, so the groups resolve
            // concurrently.
            foreach (var manifest in groupByPackageManagerManifests)
            {
                packageManagerActions.Add(ExecutePackageManager(manifest, scanArguments));
            }

            // Once WhenAll completes, reading Result in GetTaskResults no longer waits, and an
            // exception from any group task is rethrown by this await.
            await Task.WhenAll(packageManagerActions);
            var scanResults = GetTaskResults(packageManagerActions);

            _logger.Info("Finished package managers scan!");

            return scanResults;
        }

        /// <summary>
        /// Resolves one group. Each manifest is awaited before the next starts, so resolution
        /// inside a group is sequential and the results keep the group's manifest order.
        /// </summary>
        private async Task<List<PackageManagerResolutionResults>> ExecutePackageManager(IEnumerable<ManifestResolvingConfiguration> manifests, IScanArguments scanArguments)
        {
            var packageManagersResults = new List<PackageManagerResolutionResults>();

            
            foreach (var manifestConfiguration in manifests)
            {
                // In order to monitor the execution time of each manifest file
                // Each one should be analyzed separately
                // Thus the need for these internal functions.
                var packageManagersResult = await _executionTimeCollector.CollectExecutionTimeForManifestFileAsync(
                                                async () =>
                                                {
                                                    return await TryToResolveDependencies(manifestConfiguration, scanArguments);
                                                },
                                                "DependencyResolver", 
                                                manifestConfiguration.ManifestFileRelativePath, 
                                                ResolvingModuleTypeConverter.DependencyTypeToResolvingModuleType(manifestConfiguration.ResolveOptions.DependencyType).ToString());

                packageManagersResults.Add(packageManagersResult);
            }
            
            return packageManagersResults;
        }
        
        /// <summary>
        /// Turns any exception from the resolving service into a failed result for this manifest,
        /// logged with its relative path, so the other manifests in the group and the other groups
        /// still complete.
        /// </summary>
        private async Task<PackageManagerResolutionResults> TryToResolveDependencies(ManifestResolvingConfiguration manifestConfiguration, IScanArguments scanArguments)
        {
            try
            {
                return await _dependencyResolvingService.ResolveDependenciesConfig(manifestConfiguration);
            }
            catch (Exception ex)
            {
                _logger.Error("TryToResolveDependencies Failed to resolve dependencies on " + manifestConfiguration.ManifestFileRelativePath, ex);
                var failedResult = GetFailedResult(manifestConfiguration, scanArguments);
                
               return new PackageManagerResolutionResults(failedResult.ToArray(), false);
            }
        }

        /// <summary>
        /// Concatenates results in the order the tasks were added, which follows the grouping order
        /// rather than completion order; groups [A1, A2] and [B1] yield A1, A2, B1.
        /// </summary>
        private static List<PackageManagerResolutionResults> GetTaskResults(List<Task<List<PackageManagerResolutionResults>>> packageManagerActions)
        {
            List<PackageManagerResolutionResults> scanResults = new();
            foreach (var task in packageManagerActions)
            {
                scanResults.AddRange(task.Result);
            }
            return scanResults;
        }

        /// <summary>
        /// Builds a placeholder result that records only the manifest's relative path, a
        /// ResolveError status and an Undefined module type.
        /// </summary>
        private static DependencyResolutionResult GetFailedResult(IManifestFileResolveParams manifestConfiguration, IScanArguments scanArguments)
        {
            var failedResult = new DependencyResolutionResult(null);
            failedResult.PackageManagerFile = manifestConfiguration.ManifestFileRelativePath;
            failedResult.DependencyResolverStatus = DependencyResolverStatus.ResolveError;
            failedResult.ResolvingModuleType = ResolvingModuleType.Undefined;

            return failedResult;
        }

    }
}

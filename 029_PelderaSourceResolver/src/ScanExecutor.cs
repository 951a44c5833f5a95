using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ErrorHandling;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.ScaResolvers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public sealed class ScanExecutor : IScanExecutor
    {
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IFolderAnalyzer _folderAnalyzer;
        private readonly IProjectContextProvider _projectContextProvider;
        private readonly IResolutionResultsAggregator _resultsAggregator;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly ICustomFeatureFlagsEvaluator _featureFlagsEvaluator;
        private readonly IDependencyResolvingService _dependencyResolvingService;
        private readonly IResolutionConfigurationGenerator _configurationGenerator;
        private readonly IDependencyResolutionConfigurationManager _configurationManager;

        public ScanExecutor(IFileSystem fileSystem, IExtendedLogger logger,
            IFolderAnalyzer folderAnalyzer, IProjectContextProvider projectContextProvider,
            IResolutionResultsAggregator resultsAggregator, IExecutionTimeCollector executionTimeCollector,
            ICustomFeatureFlagsEvaluator featureFlagsEvaluator, IDependencyResolvingService dependencyResolvingService,
            IResolutionConfigurationGenerator configurationGenerator, IDependencyResolutionConfigurationManager configurationManager)
        {
            _logger = logger;
            _fileSystem = fileSystem;
            _folderAnalyzer = folderAnalyzer;
            _resultsAggregator = resultsAggregator;
            _configurationManager = configurationManager;
            _featureFlagsEvaluator = featureFlagsEvaluator;
            _executionTimeCollector = executionTimeCollector;
            _projectContextProvider = projectContextProvider;
            _configurationGenerator = configurationGenerator;
            _dependencyResolvingService = dependencyResolvingService;
        }

        public async Task<SourceResolverResult> ScanProjectAsync()
        {
            var startTime = DateTime.UtcNow;

            var (projectPath, scanArguments) = _projectContextProvider.GetProjectContext();

            _logger.Info("Starting project folder scan", new
            {
                ProjectPath = projectPath,
                ExcludePatterns = GetAdditionalScanExcludePattern(scanArguments),
                ScanArguments = scanArguments
            });

            var checkDormeViaResolver = await CheckIfItComesFromScaResolver(projectPath);

            if(!string.IsNullOrWhiteSpace(checkDormeViaResolver))
            {
               var result = JsonConvert.DeserializeObject<SourceResolverResult>(checkDormeViaResolver);

               if (result != null)
               {
                   result.DependencyResolutionResults = result.DependencyResolutionResults!
                                                              .Select(DependencyResolutionSelector())
                                                              .ToList()
                                                              .AsReadOnly();
               }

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
            
            var fileMetadata = await _executionTimeCollector.CollectExecutionTimeAsync(() => FolderAnalyzerStep(scanArguments), "FolderAnalyzer");

            var manifestConfigurations = await _executionTimeCollector.CollectExecutionTimeAsync(() => _configurationGenerator.GetConfigurationsForManifestFiles(fileMetadata), "ResolveOptionsAnalyzer");

            var scanResults = await _executionTimeCollector.CollectExecutionTimeAsync(() => ResolveProjectDependencies(manifestConfigurations, scanArguments), "DependencyResolver");

            return _resultsAggregator.BuildSourceResolverResult(fileMetadata, scanResults, startTime);
        }

        private static readonly ScanFilePattern AdditionalScanExcludePattern = new ScanFilePattern(
            $"*{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}*",
            $"*{Path.DirectorySeparatorChar}bower_components{Path.DirectorySeparatorChar}*",
            $"*.dormevia.configurations*",
            $"*{Path.DirectorySeparatorChar}.git{Path.DirectorySeparatorChar}*",
            $"*{Path.DirectorySeparatorChar}vendor{Path.DirectorySeparatorChar}*",
            $"*{Path.DirectorySeparatorChar}Carthage{Path.DirectorySeparatorChar}*"
        );

        private static ScanFilePattern GetAdditionalScanExcludePattern(IScanArguments scanArguments)
        {
            return scanArguments.OverrideDefaultExcludePattern ? new() : AdditionalScanExcludePattern;
        }


        private async Task<string> CheckIfItComesFromScaResolver(string projectPath)
        {
            var dormeviaTargetFiles = Directory.EnumerateFiles(projectPath, "*.*", SearchOption.AllDirectories)
                .Where(f => ScaResolverConstants.ManifestFileNamePattern.IsMatchingAnyPattern(f)).ToList();


            var checkDormeViaResolver = string.Empty;

            // If there's more than one .dormevia-results.json we should try to deduce which one to use:
            if (dormeviaTargetFiles.Count > 1)
            {
                _logger.Info("Multiple .dormevia-results.json found.");

                // Assume the root path is the tenant/project root folder.
                var rootManifestResult = Path.Combine(projectPath, ".dormevia-results.json");
                                
                if (_fileSystem.FileExists(rootManifestResult))
                {                    
                    checkDormeViaResolver = await _fileSystem.ReadFileAsync(rootManifestResult);
                    _logger.Info("Taking .dormevia-results.json from root.");
                }
                else
                {
                    _logger.Warning("Could not infer which .dormevia-results.json to use, attempting manifest resolution.");
                }
            }
            else if (dormeviaTargetFiles.Count == 1)
            {
                var resultPath = dormeviaTargetFiles.FirstOrDefault();

                checkDormeViaResolver = await _fileSystem.ReadFileAsync(resultPath!);
            }

            return checkDormeViaResolver;
        }

        private Func<DependencyResolutionResult, DependencyResolutionResult> DependencyResolutionSelector()
        {
            return result =>
            {
                try
                {
                    if (result is DependencyResolutionResultV1 v1 && _featureFlagsEvaluator.IsNewDependencyTreeEnabled())
                    {
                        return (DependencyResolutionResultV2)v1;
                    }
                    else if (result is DependencyResolutionResultV2 v2 && !_featureFlagsEvaluator.IsNewDependencyTreeEnabled())
                    {
                        return (DependencyResolutionResultV1)v2;
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error parsing object {result.GetType().Name}", ex);
                }

                return result;
            };
        }

        private async Task<IEnumerable<FileMetadata>> FolderAnalyzerStep(IScanArguments scanArguments)
        {
            FolderAnalyzerParameters analyzerParameters = new FolderAnalyzerParameters
            {
                ExcludePattern = GetAdditionalScanExcludePattern(scanArguments),
                UserExcludePattern = scanArguments.ExcludePatterns ?? new ScanFilePattern(),
                IncludePattern = _configurationManager.GetAllResolverRequiredFilesPattern()
            };

            return await _folderAnalyzer.AnalyzeFolder(analyzerParameters);
        }

        private async Task<List<PackageManagerResolutionResults>> ResolveProjectDependencies(IEnumerable<ManifestResolvingConfiguration> manifestConfigurations, IScanArguments scanArguments)
        {
            var groupByPackageManagerManifests = manifestConfigurations.GroupBy(p => p.ResolveOptions.DependencyType);
            
            var containerActions = new List<Task<List<PackageManagerResolutionResults>>>();
            var packageManagerActions = new List<Task<List<PackageManagerResolutionResults>>>();

            foreach (var manifest in groupByPackageManagerManifests)
            {
                if (manifest.Key == DependencyType.Container)
                {
                    containerActions.Add(ExecutePackageManager(manifest, scanArguments));
                }
                else
                {
                    packageManagerActions.Add(ExecutePackageManager(manifest, scanArguments));
                }
            }

            await Task.WhenAll(packageManagerActions);
            var scanResults = GetTaskResults(packageManagerActions);

            _logger.Info("Finished package managers scan!");

            await Task.WhenAll(containerActions);
            scanResults.AddRange(GetTaskResults(containerActions));

            _logger.Info("Finished container scan!");

            return scanResults;
        }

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
                
               return new PackageManagerResolutionResults(failedResult.ToArray(), null, false);
            }
        }

        private static List<PackageManagerResolutionResults> GetTaskResults(List<Task<List<PackageManagerResolutionResults>>> packageManagerActions)
        {
            List<PackageManagerResolutionResults> scanResults = new();
            foreach (var task in packageManagerActions)
            {
                scanResults.AddRange(task.Result);
            }
            return scanResults;
        }

        private static DependencyResolutionResult GetFailedResult(IManifestFileResolveParams manifestConfiguration, IScanArguments scanArguments)
        {
            if (!scanArguments.ShouldUseNewTreeStructure)
            {
                var failedResult = new DependencyResolutionResultV1(null);
                failedResult.PackageManagerFile = manifestConfiguration.ManifestFileRelativePath;
                failedResult.DependencyResolverStatus = DependencyResolverStatus.ResolveError;
                failedResult.ResolvingModuleType = ResolvingModuleType.Undefined;

                return failedResult;
            }
            else
            {
                var failedResult = new DependencyResolutionResultV2(null, null);
                failedResult.PackageManagerFile = manifestConfiguration.ManifestFileRelativePath;
                failedResult.DependencyResolverStatus = DependencyResolverStatus.ResolveError;
                failedResult.ResolvingModuleType = ResolvingModuleType.Undefined;

                return failedResult;
            }

        }

    }
}

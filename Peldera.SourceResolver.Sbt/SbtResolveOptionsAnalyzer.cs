/*
 * Builds the resolution configuration for sbt. From the scanned relative paths it keeps those
 * matching build.sbt and maps each to ResolveOptions that name SbtDependencyResolver. It then
 * stores those manifests together with build.properties and .sbtopts files through the manifest
 * store. The whole step is timed under the "ResolveOptionsAnalyzerPM" metric with an Sbt tag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Sbt
{
    public sealed class SbtResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IScanArguments _scanArguments;
        private readonly IStoreManifestFiles _storeManifestFiles;

        public SbtResolveOptionsAnalyzer(IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector, IScanArgumentsProvider scanArgumentsProvider, IStoreManifestFiles storeManifestFiles)
        {
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _storeManifestFiles = storeManifestFiles;
        }

        /// <summary>
        /// Never assigned, so it stays false.
        /// </summary>
        public bool IsQuickAnalyzer { get; }

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            var metricTags = new Dictionary<string, string> { { "PackageManager", "Sbt" } };
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(baseDirectory, relativeFilePaths), "ResolveOptionsAnalyzerPM", metricTags);
        }

        /// <summary>
        /// A failure while adding one file is logged as a warning and that file is skipped; the
        /// remaining files are still added.
        /// </summary>
        private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(string baseDirectory, IEnumerable<string> relativeFilePaths)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            var sbtResolutionConfiguration = new SbtResolutionConfiguration();
            var sbtManifestFilesRelativePaths = GetManifestFilesRelativePaths(sbtResolutionConfiguration, relativeFilePaths);
            foreach (var relativeFilePath in sbtManifestFilesRelativePaths)
            {
                try
                {
                    _logger.Debug("Found sbt file: " + relativeFilePath);
                    // The resolver name here is how the scan later picks the named
                    // SbtDependencyResolver registration.
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath, new ResolveOptions(Infrastructure.DependencyType.Sbt, nameof(SbtDependencyResolver), false));
                }
                catch (System.Exception exception)
                {
                    _logger.Warning($"Fail to add {relativeFilePath} to resolution", exception);
                }
            }

            // Configuration files that are stored alongside the build.sbt manifests.
            var configurationFilesPattern = new ScanFilePattern("build.properties", ".sbtopts");
            await _storeManifestFiles.Store(baseDirectory, _scanArguments, sbtManifestFilesRelativePaths, configurationFilesPattern);

            return dependencyResolutionConfiguration;
        }

        /// <summary>
        /// Deferred query: it is filtered again each time it is enumerated, once by the loop and
        /// again by Store.
        /// </summary>
        private static IEnumerable<string> GetManifestFilesRelativePaths(IResolutionConfiguration sbtResolutionConfiguration, IEnumerable<string> relativeFilePaths) => relativeFilePaths.Where(filePath => sbtResolutionConfiguration.SupportedFilePatterns.IsMatchingAnyPattern(filePath));
    }
}

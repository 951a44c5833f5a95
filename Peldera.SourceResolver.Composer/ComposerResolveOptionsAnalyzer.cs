/*
 * Builds the resolution configuration for Composer by picking the paths that match composer.json
 * or composer.lock and giving each a ResolveOptions that names ComposerDependencyResolver.
 * GenerateResolveOptions times the whole pass through the execution time collector, tagged with
 * the package manager name, while the private helper does the selection and builds the result.
 * Paths that match neither pattern are left out of the configuration.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Composer
{
    public sealed class ComposerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public ComposerResolveOptionsAnalyzer(IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)
        {
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public bool IsQuickAnalyzer => false;

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                () => GenerateResolveOptionsAnalyzer(relativeFilePaths),
                "ResolveOptionsAnalyzer", new Dictionary<string, string> { { "PackageManager", nameof(Composer) } });
        }

        private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths)
        {
            var resolveOptions = new DependencyResolutionConfiguration();

            foreach (var relativeFilePath in GetManifestFiles(relativeFilePaths))
            {
                try
                {
                    _logger.Debug($"Found composer file: {relativeFilePath}");

                    // The name must match the Named registration of the resolver in
                    // ComposerRegistrarModule; composer.lock paths get these options too, though
                    // the resolver then skips them.
                    resolveOptions.FileResolveConfigurations.Add(relativeFilePath, 
                        new ResolveOptions(DependencyType.ComposerDependencyResolver, nameof(ComposerDependencyResolver)));
                }
                catch (System.Exception ex)
                {
                    // A failure for one path is logged and the loop goes on with the rest.
                    _logger.Warning($"Fail to add {relativeFilePath} to resolution", ex);
                }
            }

            // The configuration is built synchronously and wrapped in a completed task.
            return resolveOptions.ToTask();
        }

		private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
		{
			return relativeFilePaths
                .Where(filePath => Constants.SupportedFilePatterns.IsMatchingAnyPattern(filePath));
		}
	}
}

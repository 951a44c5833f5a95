/*
 * Builds the per-file dependency resolution plan for a scan by combining results from analyzer
 * plugins with default resolvers chosen by file-name pattern.
 * GenerateDependencyResolutionConfiguration first runs every analyzer in turn and folds each
 * result into one configuration. It then builds defaults from the registered resolution
 * configurations and merges them in beneath the analyzer results. A merge never overrides an
 * existing entry, so a file already configured or ignored keeps that decision.
 * GetAllResolverRequiredFilesPattern exposes the union of all supported file patterns.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq;
using System.IO;
using System;

namespace Peldera.SourceResolver.DependenciesResolution
{
    public sealed class DependencyResolutionConfigurationManager : IDependencyResolutionConfigurationManager
    {
        
        private readonly IExtendedLogger _logger;
        private readonly IReadOnlyCollection<IResolveOptionsAnalyzer> _resolverConfigAnalyzers;
        private readonly IEnumerable<IResolutionConfiguration> _dependencyResolutionConfigurations;
        private readonly ICustomFeatureFlagsEvaluator _featureFlagsEvaluator;

        public DependencyResolutionConfigurationManager(IEnumerable<IResolveOptionsAnalyzer> resolverConfigAnalyzers,
            IEnumerable<IResolutionConfiguration> dependencyResolutionConfigurations, 
            ICustomFeatureFlagsEvaluator featureFlagsEvaluator,
            IExtendedLogger logger)
        {
            _logger = logger;
            // The injected sequences are materialized once with ToList, because the resolution
            // configurations are enumerated again for every file lookup.
            _resolverConfigAnalyzers = resolverConfigAnalyzers.ToList();
            _dependencyResolutionConfigurations = dependencyResolutionConfigurations.ToList();
            _featureFlagsEvaluator = featureFlagsEvaluator;
        }


        public async Task<DependencyResolutionConfiguration> GenerateDependencyResolutionConfiguration(
            IReadOnlyCollection<string> relativeFilePaths, ScanArguments scanArguments, string baseDirectory)
        {
            // Analyzer output is passed as the first merge argument because the merge gives
            // precedence to whatever is already in its first argument.
            var resolutionTypes = await GetResolvingOptions(relativeFilePaths, baseDirectory, scanArguments);
            var defaultResolutionTypes = GetDefaultDependencyResolvers(relativeFilePaths);
            
            return MergeDependencyResolutionConfiguration(resolutionTypes, defaultResolutionTypes);
        }

        public ScanFilePattern GetAllResolverRequiredFilesPattern()
        {
            ScanFilePattern resolverRequiredFiles = new ScanFilePattern();
            
            // ForEach here is the MoreLinq extension. Patterns from every registered configuration
            // are appended, so the result matches any file that at least one resolver supports.
            _dependencyResolutionConfigurations.ForEach(a =>
            {
                resolverRequiredFiles.AppendPatterns(a.SupportedFilePatterns);
            });

            return resolverRequiredFiles;
        }

        private IResolutionConfiguration? GetResolverForFile(string relativeFilePath)
        {
            // Registration order decides ties, and the first match wins. Only the file name is
            // tested, so "src/app/Gemfile" is matched as "Gemfile". The enabled check depends only
            // on the path, so a disabled path yields null rather than a later configuration.
            return _dependencyResolutionConfigurations.FirstOrDefault(a =>
                a.SupportedFilePatterns.IsMatchingAnyPattern(Path.GetFileName(relativeFilePath)) &&
                IsPackageManagerEnabled(relativeFilePath));
        }

        private bool IsPackageManagerEnabled(string relativeFilePath)
        {
            // Paths ending in Gemfile or Gemfile.lock, compared case-insensitively, are gated by
            // the Ruby gems feature flag. Every other path counts as enabled.
            if (relativeFilePath.EndsWith("Gemfile", StringComparison.InvariantCultureIgnoreCase) ||
                relativeFilePath.EndsWith("Gemfile.lock", StringComparison.InvariantCultureIgnoreCase))
            {
                return _featureFlagsEvaluator.IsRubyGemsEnabled();
            }

            return true;
        }

        private static bool IsContainerScan(IResolutionConfiguration config)
            => config.DependencyType == DependencyType.ContainerScan;

        private DependencyResolutionConfiguration GetDefaultDependencyResolvers(IEnumerable<string> relativeFilePaths)
        {
            DependencyResolutionConfiguration result = new DependencyResolutionConfiguration();
            
            foreach (var filePath in relativeFilePaths)
            {
                var resolver = GetResolverForFile(filePath);

                // Container-scan resolvers are left out of the defaults, so such files get options
                // only when an analyzer supplies them.
                if (resolver is not null && !IsContainerScan(resolver))
                {
                    // If a path appears twice in the input, the existing entry is updated in place
                    // rather than added again, which would make Add throw on the duplicate key.
                    if (result.FileResolveConfigurations.TryGetValue(filePath, out ResolveOptions? value))
                    {
                        value.DependencyType = resolver.DependencyType;
                        value.DependencyResolver = resolver.DependencyResolver;
                    }
                    else
                    {
                        result.FileResolveConfigurations.Add(filePath,
                            new ResolveOptions(resolver.DependencyType, resolver.DependencyResolver));
                    }
                }
            }

            return result;
        }

        private async Task<DependencyResolutionConfiguration> GetResolvingOptions(
            IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
        {
            DependencyResolutionConfiguration result = new DependencyResolutionConfiguration();

            // Analyzers run one after another, and each result is merged into the accumulated one.
            // As a result, the earliest analyzer to configure or ignore a file keeps that
            // decision.
            foreach (var resolverConfigAnalyzer in _resolverConfigAnalyzers)
            {
                try
                {
                    var resolveConfiguration = await resolverConfigAnalyzer.GenerateResolveOptions(relativeFilePaths,
                        baseDirectory,
                        scanArguments);

                    result = MergeDependencyResolutionConfiguration(result, resolveConfiguration);
                }
                catch (Exception e)
                {
                    _logger.Warning(
                        $"Could not analyze resolve options with analyzer: {resolverConfigAnalyzer.GetType()}", e);
                }
            }

            return result;
        }


        /// <summary>
        /// Mutates and returns the first argument. An entry from the second argument is added only
        /// for a file that the first neither configures nor ignores. For example, if the first
        /// ignores "a.json" and the second configures it, "a.json" stays ignored.
        /// </summary>
        private DependencyResolutionConfiguration MergeDependencyResolutionConfiguration(
            DependencyResolutionConfiguration resolutionConfiguration,
            DependencyResolutionConfiguration defaultConfiguration)
        {
            foreach (var (file, options) in defaultConfiguration.FileResolveConfigurations)
            {
                if (!resolutionConfiguration.FileResolveConfigurations.ContainsKey(file) && 
                    !resolutionConfiguration.IgnoreFiles.Contains(file))
                    resolutionConfiguration.FileResolveConfigurations.Add(file, options);
            }

            // The same rule applies to ignored files: if the first argument configures a file, an
            // ignore for it from the second argument is dropped.
            foreach (var ignoreFile in defaultConfiguration.IgnoreFiles)
            {
                if (!resolutionConfiguration.FileResolveConfigurations.ContainsKey(ignoreFile) &&
                    !resolutionConfiguration.IgnoreFiles.Contains(ignoreFile))
                    resolutionConfiguration.IgnoreFiles.Add(ignoreFile);
            }

            return resolutionConfiguration;
        }
    }
}

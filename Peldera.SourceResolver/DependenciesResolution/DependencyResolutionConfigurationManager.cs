/*
 * Builds the per-file resolution configuration for a scan by running the matching resolve-options
 * analyzers one after another and merging their outputs. It also gathers the file patterns
 * supported by all resolution configurations. The first analyzer to decide on a file, whether by
 * configuring it or ignoring it, keeps that decision, and later analyzers only add files not yet
 * seen. An analyzer that throws is logged and skipped, so the result can be partial.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq.Extensions;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class DependencyResolutionConfigurationManager : IDependencyResolutionConfigurationManager
{
    private readonly IExtendedLogger _logger;
    private readonly IReadOnlyCollection<IResolveOptionsAnalyzer> _resolverConfigAnalyzers;
    private readonly IEnumerable<IResolutionConfiguration> _dependencyResolutionConfigurations;

    public DependencyResolutionConfigurationManager(IEnumerable<IResolveOptionsAnalyzer> resolverConfigAnalyzers,
        IEnumerable<IResolutionConfiguration> dependencyResolutionConfigurations, IExtendedLogger logger)
    {
        _logger = logger;
        // Both injected sequences are copied to lists once, so every scan reuses them without
        // enumerating the container-provided sequences again.
        _resolverConfigAnalyzers = resolverConfigAnalyzers.ToList();
        _dependencyResolutionConfigurations = dependencyResolutionConfigurations.ToList();
    }

    public async Task<DependencyResolutionConfiguration> GenerateDependencyResolutionConfiguration(
        IReadOnlyCollection<string> relativeFilePaths, IScanArguments scanArguments, string baseDirectory)
    {
        return await GetResolvingOptions(relativeFilePaths, baseDirectory, scanArguments);
    }

    public ScanFilePattern GetAllResolverRequiredFilesPattern()
    {
        var resolverRequiredFiles = new ScanFilePattern();
        // Patterns from every registered resolution configuration are appended into one pattern
        // set, in list order.
        _dependencyResolutionConfigurations.ForEach(
            d => { resolverRequiredFiles.AppendPatterns(d.SupportedFilePatterns); });

        return resolverRequiredFiles;
    }

    private async Task<DependencyResolutionConfiguration> GetResolvingOptions(IReadOnlyCollection<string> relativeFilePaths,
        string baseDirectory, IScanArguments scanArguments)
    {
        var result = new DependencyResolutionConfiguration();
        // Only analyzers whose IsQuickAnalyzer flag equals UseQuickAnalysis run, so quick and full
        // analyzers never mix; if none match, the empty configuration is returned.
        foreach (IResolveOptionsAnalyzer resolverConfigAnalyzer in _resolverConfigAnalyzers
                     .Where(analyzer => analyzer.IsQuickAnalyzer == scanArguments.UseQuickAnalysis))
        {
            try
            {
                // Analyzers are awaited one at a time, in the order of the injected collection,
                // and that order sets merge precedence.
                DependencyResolutionConfiguration analyzerResolveOptions =
                    await resolverConfigAnalyzer.GenerateResolveOptions(relativeFilePaths, baseDirectory);

                result = MergeDependencyResolutionConfiguration(result, analyzerResolveOptions);
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning and the loop moves on, so one failing
                // analyzer does not fail the whole configuration.
                _logger.Warning($"Could not analyze resolve options with analyzer: {resolverConfigAnalyzer.GetType()}", ex);
            }
        }

        return result;
    }

    /// <summary>
    /// Merges a new analyzer output (second argument) into the accumulated result (first argument),
    /// mutating and returning the first.
    /// </summary>
    private static DependencyResolutionConfiguration MergeDependencyResolutionConfiguration(
        DependencyResolutionConfiguration resolutionConfiguration,
        DependencyResolutionConfiguration defaultConfiguration)
    {
        foreach (var configPair in defaultConfiguration.FileResolveConfigurations)
        {
            // A file that is already configured or ignored keeps its earlier decision. For
            // example, if the result configures a/package.json as X and the new output configures
            // it as Y and ignores b/pom.xml, X stays and b/pom.xml is added to IgnoreFiles.
            if (!resolutionConfiguration.FileResolveConfigurations.ContainsKey(configPair.Key) &&
                !resolutionConfiguration.IgnoreFiles.Contains(configPair.Key))
            {
                resolutionConfiguration.FileResolveConfigurations.Add(configPair.Key, configPair.Value);
            }
        }

        // Configurations are merged before ignores, so if one output both configures and ignores
        // the same file, the configuration wins and the file is not added to IgnoreFiles.
        foreach (string notResolveConfig in defaultConfiguration.IgnoreFiles)
        {
            if (!resolutionConfiguration.FileResolveConfigurations.ContainsKey(notResolveConfig) &&
                !resolutionConfiguration.IgnoreFiles.Contains(notResolveConfig))
            {
                resolutionConfiguration.IgnoreFiles.Add(notResolveConfig);
            }
        }

        return resolutionConfiguration;
    }
}

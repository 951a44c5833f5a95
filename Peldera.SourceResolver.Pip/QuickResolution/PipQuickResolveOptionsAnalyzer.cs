/*
 * Quick variant of the pip resolve-options analyzer. It reports itself as a quick analyzer,
 * contributes no setup-tools options, and builds PipResolveOptions that name
 * PipQuickRequirementsDependencyResolver as the resolver, carrying the configured Python versions
 * in priority order. File discovery, ignore decisions and version selection are left to
 * PipResolveOptionsAnalyzerBase, which calls the two overrides.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Pip.QuickResolution;

internal class PipQuickResolveOptionsAnalyzer : PipResolveOptionsAnalyzerBase
{
    #region Properties

    /// <summary>
    /// Marks this analyzer as the quick one; callers can use the flag to tell it apart from other
    /// pip analyzers.
    /// </summary>
    public override bool IsQuickAnalyzer => true;

    #endregion

    #region Constructors

    public PipQuickResolveOptionsAnalyzer(
        IFileSystem fileSystem,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreScanFiles storeScanFiles,
        IExtendedLogger logger,
        ICancellationTokenProvider cancellationTokenProvider,
        IFeatureFlagsProvider featureFlagsProvider
    ) : base(fileSystem, executionTimeCollector, scanArgumentsProvider, storeScanFiles, logger, cancellationTokenProvider, featureFlagsProvider)
    {
    }

    #endregion

    #region Base Overrides Methods

    protected override Task<IEnumerable<string>> GenerateSetupToolsResolveOptions(
        DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths,
        IScanArguments scanArguments,
        string baseDirectory,
        ExecutionEnvironment executionEnvironment)
    {
        // Returns an already completed task with an empty sequence, so setup-tools manifests get
        // no resolve options from this analyzer.
        return Enumerable.Empty<string>().ToTask();
    }

    protected override PipResolveOptions ConfigurationFactory(
        bool shouldBeIgnored,
        string relativeFilePath,
        IEnumerable<PythonVersion> configuredPythonVersions)
    {
        // The resolver is named through nameof, so renaming PipQuickRequirementsDependencyResolver
        // updates this reference at compile time. The configured Python versions are passed on in
        // the order the base class supplies them.
        return new PipResolveOptions(
            nameof(PipQuickRequirementsDependencyResolver),
            shouldBeIgnored)
        {
          VersionsByPriority = configuredPythonVersions
        };
    }

    #endregion
}

/*
 * Quick variant of the pip resolve-options analyzer. It reports itself as quick, yields no
 * setuptools resolve options, and directs every configuration it builds to
 * PipQuickRequirementsDependencyResolver.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Pip;

internal class PipQuickResolveOptionsAnalyzer : PipResolveOptionsAnalyzerBase
{
    public override bool IsQuickAnalyzer => true;

    public PipQuickResolveOptionsAnalyzer(
         IFileSystem fileSystem,
         IExecutionTimeCollector executionTimeCollector,
         IScanArgumentsProvider scanArgumentsProvider,
         IStoreManifestFiles storeManifestFiles,
         IExtendedLogger logger,
         ICancellationTokenProvider cancellationTokenProvider,
         IFeatureFlagsProvider featureFlagsProvider
         )
        : base(fileSystem, executionTimeCollector, scanArgumentsProvider,
            storeManifestFiles, logger, cancellationTokenProvider, featureFlagsProvider)
    { }

    /// <summary>
    /// Returns an already completed empty sequence for any input, so no setuptools resolve options
    /// come from this analyzer.
    /// </summary>
    protected override Task<IEnumerable<string>> GenerateSetupToolsResolveOptions(DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths, IScanArguments scanArguments, string baseDirectory, ExecutionEnvironment executionEnvironment)
    {
        return Enumerable.Empty<string>().ToTask();
    }

    /// <summary>
    /// The dependencyResolver argument is not used. The resolver name is always the quick
    /// requirements resolver, and the configured Python versions are carried as VersionsByPriority
    /// in the given order.
    /// </summary>
    protected override PipResolveOptions ConfigurationFactory(bool shouldBeIgnored, string dependencyResolver,
        IEnumerable<PythonVersion> configuredPythonVersions)
    {
        return new PipResolveOptions(nameof(PipQuickRequirementsDependencyResolver), shouldBeIgnored)
        {
            VersionsByPriority = configuredPythonVersions
        };
    }
}

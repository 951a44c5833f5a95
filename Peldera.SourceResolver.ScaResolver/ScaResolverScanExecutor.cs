/*
 * Concrete scan executor for this resolver; all scan behaviour comes from the ScanExecutor base
 * class, and this type only supplies its dependencies. The registrar exposes it through its
 * implemented interfaces, so Autofac builds it by constructor injection.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.FingerprintsParser;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PredictScanTime;
using Peldera.SourceResolver.ScaResolverResults;

namespace Peldera.SourceResolver.ScaResolver;

[ExcludeFromCodeCoverage]
public sealed class ScaResolverScanExecutor : ScanExecutor
{
    /// <summary>
    /// Each dependency is passed to the base constructor unchanged and in the same order, so a
    /// change to the base signature must be mirrored here.
    /// </summary>
    public ScaResolverScanExecutor(IExtendedLogger logger,
        IFolderAnalyzer folderAnalyzer, IScaResolverChecker scaResolverChecker,
        IPredictScanTimeService predictScanTimeService, IProjectContextProvider projectContextProvider,
        IResolutionResultsAggregator resultsAggregator, IExecutionTimeCollector executionTimeCollector,
        IDependencyResolvingService dependencyResolvingService,
        IResolutionConfigurationGenerator configurationGenerator, IDependencyResolutionConfigurationManager configurationManager,
        IFingerprintsFileParser fingerprintsFileParser)
        : base(logger, folderAnalyzer, scaResolverChecker, predictScanTimeService, projectContextProvider, resultsAggregator, executionTimeCollector, dependencyResolvingService, configurationGenerator, configurationManager, fingerprintsFileParser)
    {
    }
}

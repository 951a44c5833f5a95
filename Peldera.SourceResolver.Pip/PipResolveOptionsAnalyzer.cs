/*
 * Provides the full Pip resolve-options analyzer. Every constructor argument is passed unchanged
 * to PipResolveOptionsAnalyzerBase, which does all the work: matching requirements and setuptools
 * manifests, following -r references, choosing Python versions and storing the manifest list. The
 * only behaviour added here is reporting itself as not a quick analyzer.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Pip
{
    internal sealed class PipResolveOptionsAnalyzer : PipResolveOptionsAnalyzerBase
    {
        public override bool IsQuickAnalyzer => false;

        public PipResolveOptionsAnalyzer(
            IFileSystem fileSystem,
            IExecutionTimeCollector executionTimeCollector,
            IScanArgumentsProvider scanArgumentsProvider,
            IStoreManifestFiles storeManifestFiles,
            IExtendedLogger logger,
            ICancellationTokenProvider cancellationTokenProvider,
            IFeatureFlagsProvider featureFlagsProvider)
            : base(fileSystem, executionTimeCollector, scanArgumentsProvider, storeManifestFiles, logger, cancellationTokenProvider, featureFlagsProvider)
        {
        }
    }
}

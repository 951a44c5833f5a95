/*
 * Answers two named feature flags for the current scan's tenant. Each check is delegated to the
 * context evaluator with the tenant id from the scan arguments.
 */
using Peldera.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

public sealed class CustomFeatureFlagsEvaluator : ICustomFeatureFlagsEvaluator
{
    private readonly IContextFeatureFlagsEvaluator _featureFlagsEvaluator;
    private readonly IScanArguments _scanArguments;

    public CustomFeatureFlagsEvaluator(IContextFeatureFlagsEvaluator featureFlagsEvaluator, IScanArgumentsProvider scanArgumentsProvider)
    {
        _featureFlagsEvaluator = featureFlagsEvaluator;
        // Scan arguments are read once here, so every later check uses the tenant id as it was at
        // construction.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public bool IsNewDependencyTreeEnabled() => _featureFlagsEvaluator.IsFlagEnabled("NewDependencyTreeEnabled", _scanArguments.TenantId);
    
    public bool IsImageResolverEnabled() => _featureFlagsEvaluator.IsFlagEnabled("ImageResolverEnabled", _scanArguments.TenantId);
}

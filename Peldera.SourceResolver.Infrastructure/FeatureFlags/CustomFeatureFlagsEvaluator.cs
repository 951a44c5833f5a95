/*
 * Answers feature flag questions by asking the context evaluator for a named flag scoped by the
 * tenant id from the scan arguments. The arguments are fetched once in the constructor, while each
 * flag is evaluated anew on every call.
 */
using Peldera.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

public sealed class CustomFeatureFlagsEvaluator : ICustomFeatureFlagsEvaluator
{
    private readonly IContextFeatureFlagsEvaluator _featureFlagsEvaluator;
    private readonly IScanArguments _scanArguments;

    public CustomFeatureFlagsEvaluator(
        IContextFeatureFlagsEvaluator featureFlagsEvaluator,
        IScanArgumentsProvider scanArgumentsProvider
        )
    {
        _featureFlagsEvaluator = featureFlagsEvaluator;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }
    
    public bool IsPotentialPrivatePackagesEnabled() => _featureFlagsEvaluator.IsFlagEnabled(
        "PotentialPrivatePackages", _scanArguments.TenantId);
    
    public bool IsRubyGemsEnabled() => _featureFlagsEvaluator.IsFlagEnabled(
        "RubyGemsEnabled", _scanArguments.TenantId);
}

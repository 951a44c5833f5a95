using System.Diagnostics.CodeAnalysis;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;

namespace Peldera.SourceResolver.ScaResolver;

[ExcludeFromCodeCoverage]
internal sealed class FeatureFlagsEvaluatorStub : IContextFeatureFlagsEvaluator
{
    private static readonly Dictionary<string, string> FeatureFlagsValues = new()
    {
        [string.Empty] = "off"
    };

    public string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context)
        => FeatureFlagsValues.GetValueOrDefault(featureFlagKey, "off");
}

/*
 * Serves fixed feature flag values in place of a real evaluator, so only the keys listed here are
 * on and any other key reads as off, whatever evaluation context is passed.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;

namespace Peldera.SourceResolver.ScaResolver;

[ExcludeFromCodeCoverage]
internal sealed class FeatureFlagsEvaluatorStub : IContextFeatureFlagsEvaluator
{
    private static readonly Dictionary<string, string> FeatureFlagsValues = new()
    {
        [string.Empty] = "off",
        // flags that gate a package manager the registrar registers
        ["SCA_PNPM_SCAN_ENABLED"] = "on",
        ["RubyGemsEnabled"] = "on"
    };

    /// <summary>
    /// The context argument is ignored; a key missing from the table, such as "SCA_NUGET", falls
    /// back to "off" through GetValueOrDefault.
    /// </summary>
    public string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context)
        => FeatureFlagsValues.GetValueOrDefault(featureFlagKey, "off");
}

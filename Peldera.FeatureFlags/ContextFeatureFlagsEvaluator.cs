using Peldera.FeatureFlags.Context;

namespace Peldera.FeatureFlags
{
    /// <summary>
    /// Evaluates a feature flag for a tenant context; the program hands in its own implementation.
    /// </summary>
    public interface IContextFeatureFlagsEvaluator
    {
        string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context);
    }

    public static class ContextFeatureFlagsEvaluatorExtensions
    {
        /// <summary>
        /// A flag is enabled when it evaluates to "on" or "true".
        /// </summary>
        public static bool IsFlagEnabled(this IContextFeatureFlagsEvaluator evaluator, string featureFlagKey, FeatureFlagsEvaluationContext context)
        {
            var value = evaluator.EvaluateFlag(featureFlagKey, context)?.Trim();
            return string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFlagEnabled(this IContextFeatureFlagsEvaluator evaluator, string featureFlagKey, string tenantId) =>
            evaluator.IsFlagEnabled(featureFlagKey, new FeatureFlagsEvaluationContext(tenantId, "", "", ""));
    }
}

namespace Peldera.FeatureFlags.Context
{
    public sealed record FeatureFlagsEvaluationContext(string TenantId, string UserId, string UserEmail, string Environment);
}

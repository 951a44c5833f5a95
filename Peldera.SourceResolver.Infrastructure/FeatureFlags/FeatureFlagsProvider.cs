/*
 * Evaluates a fixed set of feature flags for a tenant and stores the result for each asynchronous
 * flow. SetFeatureFlags asks the injected evaluator for every flag, using a context that carries
 * only the tenant id. GetFeatureFlags returns that snapshot, or a shared default instance when
 * nothing was set in the current flow or its parents. Reads do not re-evaluate the flags, so
 * changes on the flag service are seen only after the next SetFeatureFlags.
 */
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    public sealed class FeatureFlagsProvider : IFeatureFlagsProvider
    {
        /// <summary>
        /// One shared default for every flow without flags, so reads before SetFeatureFlags get
        /// default values instead of null.
        /// </summary>
        private static readonly IFeatureFlags DefaultFeatureFlags = new FeatureFlags();
        private readonly AsyncLocal<IFeatureFlags?> _featureFlags;
        private readonly IContextFeatureFlagsEvaluator _featureFlagsEvaluator;
        public FeatureFlagsProvider(IContextFeatureFlagsEvaluator contextFeatureFlagsEvaluator)
        {
            _featureFlags = new AsyncLocal<IFeatureFlags?>();
            _featureFlagsEvaluator = contextFeatureFlagsEvaluator;
        }

        public void SetFeatureFlags(string tenantId)
        {
            // The context's other three fields are empty strings.
            var context = new FeatureFlagsEvaluationContext(tenantId, "", "", "");
            // Call this in the scan's flow before child tasks start, because a value set inside a
            // child flow does not reach the caller.
            _featureFlags.Value = new FeatureFlags
            {
                SourceResolverJava17Enabled = GetFlagBoolValue("SourceResolverJava17Enabled", context),
                MavenTemplateEnabled = GetFlagBoolValue("MavenTemplateEnabled", context),
                DeltaScanEnabled = GetFlagBoolValue("SCA_DELTASCAN_ENABLED", context),
                DeltaScanTtl = GetFlagIntValue("SCA_DELTASCAN_TTL", context),
                PrivateRegistriesLinkEnable = GetFlagBoolValue("SCA_PRIVATEREGISTRIES_LINK_ENABLED", context),
                LanguageVersionsEnable = GetFlagBoolValue("SCA_LANGUAGE_VERSIONS_ENABLE", context),
                FilesGroupUploadEnabled = GetFlagBoolValue("SCA_FILES_GROUP_UPLOAD_ENABLED", context),
                RegistriesConfigurationEnabled = GetFlagBoolValue("SCA_REGISTRIES_CONFIGURATION_ENABLED", context),
                ScaResolveNugetWithAssetFileEnabled = GetFlagBoolValue("SCA_RESOLVE_NUGET_WITH_ASSETSFILE_ENABLED", context),
                UseQuickAnalysis = GetFlagBoolValue("SCA_SOURCERESOLVER_QUICKANALYSIS_ENABLED", context),
                ScaPnpmScanEnabled = GetFlagBoolValue("SCA_PNPM_SCAN_ENABLED", context),
            };
        }

        private bool GetFlagBoolValue(string flag, FeatureFlagsEvaluationContext context)
        {
            return _featureFlagsEvaluator.IsFlagEnabled(flag, context);
        }

        private int GetFlagIntValue(string flag, FeatureFlagsEvaluationContext context)
        {
            var flagValue = _featureFlagsEvaluator.EvaluateFlag(flag, context);
            // A missing or non-numeric value yields 0; for example, "30" gives 30 and "abc" gives
            // 0.
            return int.TryParse(flagValue, out var value) ? value : 0;
        }

        public IFeatureFlags GetFeatureFlags() => _featureFlags.Value ?? DefaultFeatureFlags;
    }
}

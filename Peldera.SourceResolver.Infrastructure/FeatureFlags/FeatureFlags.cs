/*
 * Per-tenant snapshot of flag values, filled by FeatureFlagsProvider. A default instance has every
 * flag false and the TTL at zero, except ScaPnpmScanEnabled, which defaults to true.
 */
namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    public sealed class FeatureFlags : IFeatureFlags
    {
        public bool SourceResolverJava17Enabled { get; init; }
        /// <summary>
        /// Unlike the other members, this one can be reassigned after construction.
        /// </summary>
        public bool MavenTemplateEnabled { get; set; }
        public bool DeltaScanEnabled { get; init; }
        public int DeltaScanTtl { get; init; }
        public bool PrivateRegistriesLinkEnable { get; init; }
        public bool LanguageVersionsEnable { get; init; }
        public bool FilesGroupUploadEnabled { get; init; }
        public bool RegistriesConfigurationEnabled { get; init; }
        public bool ScaResolveNugetWithAssetFileEnabled { get; init; }
        public bool UseQuickAnalysis { get; init; }
        public bool ScaPnpmScanEnabled { get; init; } = true;
    }
}

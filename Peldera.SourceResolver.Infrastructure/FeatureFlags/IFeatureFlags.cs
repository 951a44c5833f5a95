/*
 * Read-only per-tenant feature switches, all booleans except DeltaScanTtl. ProjectCodeDownloader
 * reads FilesGroupUploadEnabled to route downloads through repostore and fetch binaries.
 */
namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

public interface IFeatureFlags
{
    bool SourceResolverJava17Enabled { get; }
    bool MavenTemplateEnabled { get; }
    bool DeltaScanEnabled { get; }
    int DeltaScanTtl { get; }
    bool PrivateRegistriesLinkEnable { get; }
    bool LanguageVersionsEnable { get; }
    bool FilesGroupUploadEnabled { get; }
    bool RegistriesConfigurationEnabled { get; }
    bool ScaResolveNugetWithAssetFileEnabled { get; }
    bool UseQuickAnalysis { get; }
    bool ScaPnpmScanEnabled { get; }
}

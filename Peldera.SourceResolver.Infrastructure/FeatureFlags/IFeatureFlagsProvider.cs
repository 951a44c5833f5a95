/*
 * SetFeatureFlags takes a tenant id; GetFeatureFlags returns the current IFeatureFlags.
 */
namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

public interface IFeatureFlagsProvider
{
    void SetFeatureFlags(string tenantId);
    IFeatureFlags GetFeatureFlags();
}

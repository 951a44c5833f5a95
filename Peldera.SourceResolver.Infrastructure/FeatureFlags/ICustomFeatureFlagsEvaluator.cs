namespace Peldera.SourceResolver.Infrastructure.FeatureFlags;

/// <summary>
/// Declares the operation to manage configuration of the source resolver engine via a set of feature flags.
/// </summary>
public interface ICustomFeatureFlagsEvaluator
{
    /// <summary>
    /// Determines whether private packages shall be identified beyond certain heuristic processes.
    /// </summary>
    bool IsPotentialPrivatePackagesEnabled();

    /// <summary>
    /// Determines whether RubyGems dependency resolution is enabled.
    /// </summary>
    bool IsRubyGemsEnabled();
}

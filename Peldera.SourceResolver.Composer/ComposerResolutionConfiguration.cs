/*
 * Exposes the Composer file patterns, composer.json and composer.lock, as the supported patterns
 * for resolution.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Composer
{
    public class ComposerResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => Constants.SupportedFilePatterns;
    }
}

/*
 * Declares bower.json as the file pattern that this resolution handles; each read of the property
 * builds a new ScanFilePattern.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Bower
{
    public class BowerResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("bower.json");
    }
}

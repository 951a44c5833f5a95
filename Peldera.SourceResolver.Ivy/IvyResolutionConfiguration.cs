/*
 * Declares ivy.xml and build.xml as the Ivy file patterns; a new pattern object is built on each
 * read of the property.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using static Peldera.SourceResolver.Ivy.Constants;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new(ManifestFileName, BuildFileName);
    }
}

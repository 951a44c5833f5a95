/*
 * Declares build.sbt as the manifest file pattern for sbt resolution.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Sbt
{
    public class SbtResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("build.sbt");
    }
}

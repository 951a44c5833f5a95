/*
 * Declares that Gradle resolution handles files named build.gradle and build.gradle.kts; a new
 * pattern object is built on every read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Gradle
{

public sealed class GradleResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("build.gradle", "build.gradle.kts");
}
}

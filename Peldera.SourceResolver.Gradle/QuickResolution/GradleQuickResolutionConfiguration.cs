/*
 * Reports the shared gradle.lockfile pattern as the files this quick resolution handles; the
 * options analyzer matches paths against the same constant.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Gradle.QuickResolution;

public class GradleQuickResolutionConfiguration :  IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => Constants.LockFilePattern;
}

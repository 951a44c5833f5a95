/*
 * Declares which files quick NuGet resolution handles, using the same file pattern the options
 * analyzer filters by.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget.QuickResolution;

public class NugetQuickResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => Constants.DepsJsonFilePattern;
}

/*
 * Declares that files named ivy.xml or build.xml are picked up for Ivy resolution.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Ivy;

public sealed class IvyResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new("ivy.xml, build.xml");
}

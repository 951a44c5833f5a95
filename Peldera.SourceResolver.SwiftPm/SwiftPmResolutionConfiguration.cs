/*
 * Declares the two file names SwiftPm resolution handles; a new pattern object is built on every
 * read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm;

public class SwiftPmResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(new[] { "Package.swift", "Package.resolved" });
}

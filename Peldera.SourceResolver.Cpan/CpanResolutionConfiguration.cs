/*
 * Declares the two manifest file names, cpanfile and cpanfile.snapshot, that the scan treats as
 * Cpan files.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Cpan;

public class CpanResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns { get; } = new("cpanfile", "cpanfile.snapshot");
}

/*
 * Advertises the pnpm lockfile name patterns as the files this resolution handles, building a new
 * pattern object on each read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Pnpm;

[ExcludeFromCodeCoverage]
public sealed class PnpmResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns
    {
        get
        {
            return new ScanFilePattern(Constants.LockFileName);
        }
    }
}

/*
 * Names the dependency results JSON file and the results archive that the resolver uses.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain;

public static class ScaResolverConstants
{
    public const string DependencyResults = ".cxsca-results.json";
    /// <summary>
    /// Each read builds a new ScanFilePattern from that file name.
    /// </summary>
    public static ScanFilePattern DependencyResultsPattern => new ScanFilePattern(DependencyResults);
    public const string Results = "results.zip";
}

/*
 * Holds the fixed NuGet config file name and the scan patterns that pick out project manifests and
 * legacy packages.config manifests.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Nuget;

public static class Constants
{
    public const string ConfigurationFileName = "nuget.config";
    public const string LegacyManifestFileName = "packages.config";
    /// <summary>
    /// A new pattern object is built on each access.
    /// </summary>
    public static ScanFilePattern ManifestFilePattern => new("*.csproj");
    public static ScanFilePattern LegacyManifestFilePattern => new(LegacyManifestFileName);
}

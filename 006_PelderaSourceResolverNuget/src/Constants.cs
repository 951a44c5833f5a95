/*
 * Shared names: the project-file pattern and legacy manifest name pick files for the two
 * resolution configurations, plus the NuGet config name.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Nuget;

public static class Constants
{
    public static ScanFilePattern ManifestFilePattern => new("*.csproj");
    public const string ConfigurationFileName = "nuget.config";
    public const string LegacyManifestFileName = "packages.config";
}

/*
 * Holds fixed NuGet file names and the scan patterns used to find project files, legacy
 * packages.config manifests, deps.json outputs and central props files.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Nuget
{
    public static class Constants
    {
        public const string ConfigurationFileName = "NuGet.Config";

        public const string LegacyManifestFileName = "packages.config";

        public const string PackagesLock = "packages.lock.json";

        public const string GlobalFileName = "global.json";
        
        /// <summary>
        /// One pattern covers both C# and Visual Basic project files, so either kind is found as a
        /// manifest.
        /// </summary>
        public static readonly ScanFilePattern ManifestFilePattern = new("*.csproj", "*.vbproj");
        public static readonly ScanFilePattern LegacyManifestFilePattern = new("packages.config");
        public static readonly ScanFilePattern DepsJsonFilePattern = new("*.deps.json");
        public static readonly ScanFilePattern DirectoryPropsFilePattern = new("directory.packages.props", "directory.build.props");
    }
}

/*
 * Shared names for the Ivy resolver: the manifest and build file names it matches, the report
 * folder, the target name it injects into the build file, and the proxy variable name.
 */
using JetBrains.Annotations;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Ivy
{
    [PublicAPI]
    public static class Constants
    {
        public const string ManifestFileName = "ivy.xml";
        public const string BuildFileName = "build.xml";
        public const string SettingsFileName = "ivysettings";
        public const string IvyReportFilesDir = "ivyReports";
        public static readonly ScanFilePattern SettingsFilePattern = new("ivysettings*");
        public const string ReportGenerationTargetName = "generateIvyReportsForDependencyScan";
        public const string ProxyEnvVarName = "ANT_OPTS";
    }
}

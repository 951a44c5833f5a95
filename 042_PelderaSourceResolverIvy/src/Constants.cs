/*
 * Shared file names, the reports folder name and the Ant target run to generate reports.
 */
namespace Peldera.SourceResolver.Ivy;

public static class Constants
{
    public const string ManifestFileName = "ivy.xml";
    public const string BuildFileName = "build.xml";
    public const string IvyReportFilesDir = "ivyReports";
    public const string ReportGenerationTargetName = "generateIvyReportsForDependencyScan";
}

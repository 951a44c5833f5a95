/*
 * Copies report settings from the flags into the settings object, while retry count and wait delay
 * come only from the configuration file.
 */
using System.Linq;
using Peldera.Infra;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.CommandLineArgs.Reports
{
    public static class ReportsConfigurationFlagsExtensions
    {
        public static void HandleReportsConfigurationFlags(
            this IReportsConfigurationFlags flags,
            ScaResolverConfiguration configurationsToBePopulated,
            IScaResolverConfiguration configurationFile)
        {
            configurationsToBePopulated.ReportPath = flags.ReportPath;

            var reportType = flags.ReportType.EmptyIfNull().ToList();

            // UseConfigFile is removed only when other report types are also given:
            // [UseConfigFile, Pdf] becomes [Pdf], while [UseConfigFile] alone is kept.
            if (reportType.Count > 1)
            {
                if (reportType.Any(x => ReportType.UseConfigFile == x))
                {
                    reportType.RemoveAll(x => ReportType.UseConfigFile == x);
                }
            }

            configurationsToBePopulated.ReportType = reportType;

            // Content and extension lists default to empty rather than null when no flag is given.
            configurationsToBePopulated.ReportContent = flags.ReportContent.EmptyIfNull().ToList();
            configurationsToBePopulated.ReportExtension = flags.ReportExtension.EmptyIfNull().ToList();
            configurationsToBePopulated.ScanReportMaxRetries = configurationFile.ScanReportMaxRetries;
            configurationsToBePopulated.ScanReportWaitForFinishDelayInSeconds = configurationFile.ScanReportWaitForFinishDelayInSeconds;
        }
    }
}

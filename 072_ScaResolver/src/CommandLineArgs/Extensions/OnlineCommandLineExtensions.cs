/*
 * Builds the online-mode configuration on top of the shared source-resolver merge. Account,
 * username, authentication URL and server URL take the flag or fall back to configuration, and
 * throw when both are missing. The password, upload and report options come from flags alone.
 * Retry, delay, app URL and old-results settings come from configuration alone. Report types and
 * the evidence path are normalised before they are stored.
 */
using System;
using System.IO;
using System.Linq;
using Peldera.Infra;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.CommandLineArgs.Extensions
{
    public static class OnlineCommandLineExtensions
    {
        public static ScaResolverConfiguration HandleParsedFlags(this OnlineCommandLineFlags flags, IScaResolverConfiguration configuration)
        {
            var result = flags.HandleSourceResolverParsedFlags(configuration, ExecutionMode.Online, new FileSystem());

            result.Account = flags.Account.Or(configuration.Account).ThrowIfNull(nameof(ScaResolverConfiguration.Account));
            // The password is read from the flag only and the configuration is never consulted.
            result.Password = flags.Password;
            result.Username = flags.Username.Or(configuration.Username).ThrowIfNull(nameof(ScaResolverConfiguration.Username));
            // Low is the comparison default, so an explicit Low flag also defers to the configured
            // threshold.
            result.SeverityThreshold = flags.SeverityThreshold.Or(configuration.SeverityThreshold, defaultValue: SeverityThreshold.Low);
            result.AuthenticationServerUrl = flags.AuthenticationServerUrl.Or(configuration.AuthenticationServerUrl).ThrowIfNull(nameof(ScaResolverConfiguration.AuthenticationServerUrl));
            result.ServerUrl = flags.ServerUrl.Or(configuration.ServerUrl).ThrowIfNull(nameof(ScaResolverConfiguration.ServerUrl));
            result.ScanReportMaxRetires = configuration.ScanReportMaxRetires;
            // Each team name is trimmed of surrounding whitespace, and Trim passes a null list
            // through as null.
            result.ProjectTeams = flags.ProjectTeams.Trim().EmptyIfNull().ToList();
            result.ScanReportWaitForFinishDelayInSeconds = configuration.ScanReportWaitForFinishDelayInSeconds;
            result.ScaAppUrl = configuration.ScaAppUrl;
            result.SaveEvidencePath = AdjustEvidencePath(flags.SaveEvidencePath.Or(configuration.SaveEvidencePath));
            result.DisableEvidenceCloudAnalysis = flags.DisableEvidenceCloudAnalysis.Or(configuration.DisableEvidenceCloudAnalysis, false);
            result.NoUploadManifest = flags.NoUploadManifest;
            // The SAST values have no required check and stay null when neither source sets them.
            result.SastUserName = flags.SastUserName.Or(configuration.SastUserName);
            result.SastPassword = flags.SastPassword.Or(configuration.SastPassword);
            result.SastProjectId = flags.SastProjectId.Or(configuration.SastProjectId);
            result.SastProjectName = flags.SastProjectName.Or(configuration.SastProjectName);
            result.SastServer = flags.SastServer.Or(configuration.SastServer);
            result.OldResultsThresholdMinutes = configuration.OldResultsThresholdMinutes;
            result.ReportPath = flags.ReportPath;
            var reportType = flags.ReportType.EmptyIfNull().ToList();
            // The option defaults to None. When None is mixed with real types it is removed, so
            // "None,Risk" becomes Risk, while None on its own is kept.
            if (reportType.Count > 1 && reportType.Any(x => x == ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType.None))
            {
                reportType.RemoveAll(x => x == ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType.None);
            }

            result.ReportType = reportType;
            result.ReportContent = flags.ReportContent.EmptyIfNull().ToList();
            result.ReportExtension = flags.ReportExtension.EmptyIfNull().ToList();
            
            return result;
        }

        private static string AdjustEvidencePath(string path)
        {
            // A null or whitespace path is returned unchanged.
            if (path.IsNullOrWhitespace())
            {
                return path;
            }

            // A path ending in a separator, such as "out/", or an existing directory gets a
            // timestamped evidence file name appended. Any other path is kept as given, relative
            // or not, and no directory is created.
            if (Path.GetFileName(path).IsNullOrWhitespace() || Directory.Exists(path))
            {
                var fileName = $"evidence-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
                return Path.Combine(path, fileName);
            }

            return path;
        }
    }
}

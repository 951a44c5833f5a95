/*
 * Builds the configuration for upload mode, combining flag values with stored configuration values
 * and failing early when a required connection or identity setting is missing. Some settings come
 * only from flags and some only from configuration. The resolver result path must name an existing
 * file, and the requested report types are normalised before they are stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Extensions;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.Configuration;
using ScaResolver.Utils;
using Peldera.Infra;
using Peldera.Logging;
using Serilog;

namespace ScaResolver.CommandLineArgs.Extensions
{
    public static class UploadCommandLineExtensions
    {
        public static ScaResolverConfiguration HandleParsedFlags(this UploadCommandLineFlags flags,
            IScaResolverConfiguration configuration)
        {
            var config = flags.HandleCommonParsedFlags(configuration, ExecutionMode.Upload);

            // Account, username, both server URLs and the result path are required; ThrowIfNull
            // runs after the fallback to configuration has been applied.
            config.Account = flags.Account.Or(configuration.Account).ThrowIfNull(nameof(flags.Account));
            // Unlike the other credentials, the password is read from the flags alone.
            config.Password = flags.Password;
            config.Username = flags.Username.Or(configuration.Username).ThrowIfNull(nameof(flags.Username));
            config.SeverityThreshold = flags.SeverityThreshold.Or(configuration.SeverityThreshold, SeverityThreshold.Low);
            config.AuthenticationServerUrl = flags.AuthenticationServerUrl.Or(configuration.AuthenticationServerUrl)
                .ThrowIfNull(nameof(flags.AuthenticationServerUrl));
            config.ServerUrl = flags.ServerUrl.Or(configuration.ServerUrl).ThrowIfNull(nameof(flags.ServerUrl));
            // ValidateFilePath turns a blank path into null, so the ThrowIfNull after it reports a
            // missing path, while a path to a missing file throws inside ValidateFilePath itself.
            config.ResolverResultPath = flags.ResolverResultPath.Or(configuration.ResolverResultPath).ValidateFilePath().ThrowIfNull(nameof(flags.ResolverResultPath));
            config.ScanReportMaxRetires = configuration.ScanReportMaxRetires;
            config.ProjectTeams = flags.ProjectTeams.Trim().EmptyIfNull().ToList();
            config.ScanReportWaitForFinishDelayInSeconds = configuration.ScanReportWaitForFinishDelayInSeconds;
            config.ScaAppUrl = configuration.ScaAppUrl;
            var manifestPath =
                flags.ManifestsPath.Or(configuration.ManifestsPath);
            // Guarded because Path.GetFullPath throws on an empty string, so an unset manifests
            // path stays empty.
            config.ManifestsPath = string.IsNullOrEmpty(manifestPath) ? string.Empty : Path.GetFullPath(manifestPath);
            config.SastUserName = flags.SastUserName.Or(configuration.SastUserName);
            config.SastPassword = flags.SastPassword.Or(configuration.SastPassword);
            config.SastProjectId = flags.SastProjectId.Or(configuration.SastProjectId);
            config.SastProjectName = flags.SastProjectName.Or(configuration.SastProjectName);
            config.SastServer = flags.SastServer.Or(configuration.SastServer);
            config.OldResultsThresholdMinutes = configuration.OldResultsThresholdMinutes;
            config.ReportPath = flags.ReportPath;
            var defaultReport = flags.ReportType.EmptyIfNull().ToList();
            // Default is dropped only when other types are also requested: [Default, X] becomes
            // [X], while [Default] alone is kept.
            if (defaultReport.Count > 1 && defaultReport.Any(x => x == ReportType.Default))
            {
                defaultReport.RemoveAll(x => x == ReportType.Default);
            }
            config.ReportType = defaultReport;
            config.ReportContent = flags.ReportContent.EmptyIfNull().ToList();
            config.ReportExtension = flags.ReportExtension.EmptyIfNull().ToList();
            config.Proxies = new Dictionary<ProxyType, Proxy>();
            config.ProxiesParameters(flags.Proxies);
            return config;
        }

        /// <summary>
        /// Returns the absolute form of path when it names an existing file, null when it is blank,
        /// and throws ArgumentException otherwise.
        /// </summary>
        private static string ValidateFilePath(this string path)
        {
            if (path.IsNullOrWhitespace())
            {
                return null;
            }

            path = Path.GetFullPath(path);

            // A path ending in a separator has no file name, and a directory fails File.Exists;
            // both cases throw.
            if (Path.GetFileName(path).IsNullOrWhitespace() || !File.Exists(path))
            {
                throw new ArgumentException($"\"{nameof(UploadCommandLineFlags.ResolverResultPath)}\" the specified path must contain an json file");
            }

            return path;
        }
    }
}

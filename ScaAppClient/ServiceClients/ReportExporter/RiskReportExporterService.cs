/*
 * Exports reports for a scan to disk. For each requested report type, it asks the export service
 * to build every requested file extension, then downloads each built file into a per-project
 * folder. Types are handled one after another, while the extensions within a type run
 * concurrently. Per-file failures are logged and swallowed, so one failed format does not stop the
 * rest; only an unrecognized report type escapes as an exception. The content selections become
 * exclusion flags sent with every export request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using ScaAppClient.Exceptions;
using ScaAppClient.FileSystem;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaAppClient.ServiceClients.ReportExporter
{
    public class RiskReportExporterService : IRiskReportExporter
    {
        private readonly IExtendedLogger _logger;
        private readonly IExportServiceClient _exportServiceClient;
        private readonly IRiskReportFileSystemHelper _riskReportFileSystemHelper;
        private readonly IReportDownloader _reportDownloader;

        public RiskReportExporterService(
            IExtendedLogger logger, 
            IExportServiceClient exportServiceClient, 
            IRiskReportFileSystemHelper riskReportFileSystemHelper,
            IReportDownloader reportDownloader)
        {
            _logger = logger;
            _exportServiceClient = exportServiceClient;
            _riskReportFileSystemHelper = riskReportFileSystemHelper;
            _reportDownloader = reportDownloader;
        }

        public async Task DownloadReports(Guid scanId, string projectName, string reportPath, ICollection<ReportType> reportTypes, ICollection<ReportExtension> reportExtensions, ICollection<ReportContent> reportContents)
        {
            // Nothing is exported, and no folder is created, when the collection is empty or holds
            // only None.
            if (reportTypes.Count < 1 || (reportTypes.Count == 1 && reportTypes.Contains(ReportType.None)))
            {
                _logger.Warning("Report type was not configured, reports won't be exported.");
                return;
            }

            // The folder is created once, before any export, so the downloads have a target
            // directory.
            var reportDirPath = _riskReportFileSystemHelper.GetPath(reportPath, projectName);
            _riskReportFileSystemHelper.CreateFolder(reportDirPath);

            foreach (var reportType in reportTypes)
            {
                switch (reportType)
                {
                    // A None that appears alongside real types is skipped.
                    case ReportType.None:
                        continue;

                    case ReportType.Risk:
                    case ReportType.PolicyEvaluation:
                    case ReportType.CycloneDx:
                        await ExportReports(scanId, reportType, reportExtensions, reportContents, reportDirPath);
                        break;

                    // Unlike per-file errors, this propagates to the caller and stops the
                    // remaining types.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(reportType), "Unknown report type");
                }
            }
        }

        /// <summary>
        /// Starts one ExportReport per extension and awaits them together. ExportReport catches its
        /// own exceptions, so WhenAll completes normally even when some files fail.
        /// </summary>
        private async Task ExportReports(Guid scanId, ReportType reportType, IEnumerable<ReportExtension> reportExtensions, ICollection<ReportContent> reportContents, string reportDirPath)
        {
            _logger.Info("Started to export risk reports");
            await Task.WhenAll(reportExtensions
                .Select(reportExtension => ExportReport(scanId, reportType, reportExtension, reportContents, reportDirPath)));
            _logger.Info("Finished to export risk reports");
        }

        private async Task ExportReport(Guid scanId, ReportType reportType, ReportExtension reportExtension, ICollection<ReportContent> reportContents, string reportDirPath)
        {
            try
            {
                _logger.Info($"Exporting {reportType} {reportExtension} report");
                // The request carries the scan id, the format name derived from type and
                // extension, and the exclusion flags built from the content list.
                var exportRequest = new ExportRequestDto
                {
                    ScanId = scanId,
                    FileFormat = GetFileFormat(reportType, reportExtension),
                    ExportParameters = GetExportParameters(reportContents)
                };
                // The export service returns two URLs, and both are handed to the downloader
                // together with the target file path.
                var (downloadUrlCloud, downloadUrlApi) = await _exportServiceClient.ExportReportAsync(exportRequest);
                var reportFileName = _riskReportFileSystemHelper.ResolveReportName(scanId, reportType, reportExtension);
                var reportFilePath = System.IO.Path.Combine(reportDirPath, reportFileName);
                
                await _reportDownloader.DownloadReport(downloadUrlCloud, reportFilePath, downloadUrlApi);
                _logger.Info($"Risk report exported to: {reportFilePath}");
            }
            catch (ExportReportException createException)
            {
                _logger.Error(createException.Message);
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not export {reportExtension} report due to: {exception.Message}");
            }
        }

        /// <summary>
        /// Risk reports use the ScanReport prefix, and other types use their own name. Risk with
        /// extension X becomes ScanReportX, while PolicyEvaluation with X becomes
        /// PolicyEvaluationX. The string must parse as a ReportFileFormat member, or
        /// ExportReportException is thrown; otherwise the parsed value's name is returned.
        /// </summary>
        private static string GetFileFormat(ReportType reportType, ReportExtension reportExtension)
        {
            var fileFormat = reportType == ReportType.Risk
                ? $"ScanReport{reportExtension}"
                : $"{reportType}{reportExtension}";
            if (!Enum.TryParse(fileFormat, out ReportFileFormat reportFileFormat))
            {
                throw new ExportReportException(
                    $"Invalid report file format {fileFormat} for type {reportType} and extension {reportExtension}");
            }

            return reportFileFormat.ToString();
        }

        /// <summary>
        /// Starts from the DTO defaults and only ever clears exclusion flags, so the result is the
        /// union of the selected contents and their order does not matter. All clears all three
        /// flags. An empty collection, or values other than these four, leaves the defaults
        /// untouched.
        /// </summary>
        private static ExportParametersDto GetExportParameters(ICollection<ReportContent> reportContents)
        {
            var exportParameters = new ExportParametersDto();
            foreach (var reportContent in reportContents)
            {
                switch (reportContent)
                {
                    case ReportContent.All:
                        exportParameters.ExcludePackages = false;
                        exportParameters.ExcludeVulnerabilities = false;
                        exportParameters.ExcludeLicenses = false;
                        break;
                    case ReportContent.Packages:
                        exportParameters.ExcludePackages = false;
                        break;
                    case ReportContent.Vulnerabilities:
                        exportParameters.ExcludeVulnerabilities = false;
                        break;
                    case ReportContent.Licenses:
                        exportParameters.ExcludeLicenses = false;
                        break;
                }
            }

            return exportParameters;
        }
    }
}

/*
 * Downloads the requested reports for a scan and writes each one to a file under a per-project
 * folder. DownloadReports resolves and creates the folder, then dispatches each report type to a
 * risk or SBOM export routine. Both routines loop over the requested extensions, fetch the report
 * bytes from the risk management client, and save them under a name the file system helper
 * resolves. A failure for one extension is logged and the loop moves on, so the remaining formats
 * are still attempted, whereas an unrecognised report type throws and stops the remaining types.
 */
using Peldera.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ScaAppClient.FileSystem;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaAppClient.ServiceClients.ReportExporter.Exceptions;
using ScaAppClient.ServiceClients.RiskReport;
using Peldera.Logging.Abstractions.Interfaces;

namespace ScaAppClient.ServiceClients.ReportExporter
{
    public class RiskReportExporterService : IRiskReportExporter
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();
        private readonly IRiskManagementServiceClient _riskManagementServiceClient;
        private readonly IRiskReportFileSystemHelper _riskReportFileSystemHelper;

        public RiskReportExporterService(
            IRiskManagementServiceClient riskManagementServiceClient,
            IRiskReportFileSystemHelper riskReportFileSystemHelper
        )
        {
            _riskManagementServiceClient = riskManagementServiceClient;
            _riskReportFileSystemHelper = riskReportFileSystemHelper;
        }

        public async Task DownloadReports(
            Guid scanId,
            string projectName,
            string reportPath,
            ICollection<ReportType> reportTypes,
            ICollection<ReportContent> reportContents,
            ICollection<ReportExtension> reportExtensions
        )
        {
            // The folder is created before any export so each routine can write files into it
            // directly.
            string outputPath = _riskReportFileSystemHelper.GetPath(reportPath, projectName);
            _riskReportFileSystemHelper.CreateFolder(outputPath);

            foreach (ReportType reportType in reportTypes)
            {
                switch (reportType)
                {
                    case ReportType.Risk:
                        await ExportRiskReport(scanId, outputPath, reportContents, reportExtensions);
                        break;
                    case ReportType.CycloneDx:
                        await ExportSbomReport(scanId, outputPath, reportType, reportExtensions);
                        break;
                    // None only logs a warning; the loop continues with any further types.
                    case ReportType.None:
                        Logger.Warning("Report type was not configured, reports won't be exported.");
                        break;
                    default:
                        // An undefined enum value aborts DownloadReports, skipping every type
                        // after it in the collection.
                        throw new ArgumentOutOfRangeException(nameof(reportType), "Unknown report type");
                }
            }
        }

        private async Task ExportSbomReport(
            Guid scanId,
            string outputPath,
            ReportType reportType,
            IEnumerable<ReportExtension> reportExtensions
        )
        {
            Logger.Info("Started to export risk reports");

            // Only XML and JSON are accepted for SBOM output; for example, extensions {Pdf, Json}
            // log a warning for Pdf and export only the Json file.
            var validExtensions = new[] { ReportExtension.Xml, ReportExtension.Json };

            foreach (ReportExtension reportExtension in reportExtensions)
            {
                if (!validExtensions.Contains(reportExtension))
                {
                    Logger.Warning($"Extension {reportExtension} not valid for {reportType} Report Type");
                    continue;
                }

                try
                {
                    Logger.Info($"Exporting {reportExtension} report");

                    // The client sends a format made from the type and extension names and checks
                    // the returned content type before handing back the bytes.
                    MemoryStream jsonStringReport = await _riskManagementServiceClient.ExportSbomReportAsync(scanId, reportType, reportExtension);

                    string fileName = _riskReportFileSystemHelper.ResolveReportName(scanId, reportType, reportExtension);
                    string filePath = Path.Combine(outputPath, fileName);
                    // FileMode.Create replaces a file of the same name left by an earlier run.
                    await using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        // MemoryStream.WriteTo copies the whole buffer regardless of the stream
                        // position, which the client leaves at the end after writing.
                        jsonStringReport.WriteTo(fileStream);
                        Logger.Info("Risk report exported to: " + filePath);
                    }
                }
                catch (ReportExporterException reportExporterException)
                {
                    // Content type problems raised by the client are logged with the exception
                    // object.
                    Logger.Error(reportExporterException.Message, reportExporterException);
                }
                catch (Exception e)
                {
                    // Any other failure, such as a non-OK HTTP status or a file error, is logged
                    // by message only.
                    Logger.Error($"Could not export {reportExtension} report due to: {e.Message}");
                }
            }

            Logger.Info("Finished to export risk reports");
        }

        private async Task ExportRiskReport(
            Guid scanId,
            string outputPath,
            ICollection<ReportContent> reportContents,
            ICollection<ReportExtension> reportExtensions
        )
        {
            Logger.Info("Started to export risk reports");

            // There is no extension filter here: an extension without a known content type fails
            // inside the client with a ReportExporterException and is logged below.
            foreach (ReportExtension reportExtension in reportExtensions)
            {
                try
                {
                    Logger.Info($"Exporting {reportExtension} report");

                    // All requested content kinds go into one request per extension.
                    MemoryStream result = await _riskManagementServiceClient.ExportRiskReportAsync(scanId, reportContents, reportExtension);
                    string fileName = _riskReportFileSystemHelper.ResolveReportName(scanId, ReportType.Risk, reportExtension);
                    string filePath = Path.Combine(outputPath, fileName);
                    await using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        result.WriteTo(fileStream);
                        Logger.Info("Risk report exported to: " + filePath);
                    }
                }
                catch (ReportExporterException reportExporterException)
                {
                    Logger.Error(reportExporterException.Message, reportExporterException);
                }
                catch (Exception e)
                {
                    Logger.Error($"Could not export {reportExtension} report due to: {e.Message}");
                }
            }

            Logger.Info("Finished to export risk reports");
        }
    }
}

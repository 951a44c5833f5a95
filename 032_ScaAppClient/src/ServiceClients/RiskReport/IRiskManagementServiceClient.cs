using System;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaAppClient.ServiceClients.RiskReport
{
    /// <summary>
    /// Represents the risk management service client
    /// </summary>
    public interface IRiskManagementServiceClient
    {
        /// <summary>
        /// Get the risk report summary for the specified risk report if it is exists.
        /// </summary>
        Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);

        /// <summary>
        /// Gets the risk report warnings for the specified risk report if it exists.
        /// </summary>
        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);

        /// <summary>
        /// Gets the scan status code.
        /// </summary>
        Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);

        /// <summary>
        /// Gets the risk report id.
        /// </summary>
        /// <param name="scanId">The scan id.</param>
        /// <returns></returns>
        Task<Guid> GetRiskReportIdAsync(Guid scanId);

        /// <summary>
        /// Receives the manifest file stream objects to be uploaded.
        /// </summary>
        /// <param name="manifestFiles">The manifest files.</param>
        /// <param name="scanPath">the scan path of the manifest files.</param>
        /// <param name="scanId">The scan id.</param>
        /// <returns></returns>
        Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);

        /// <summary>
        /// Exports the risk report for the specified risk report and format.
        /// </summary>
        /// <param name="scanId">The scan id.</param>
        /// <param name="reportContent">The report content.</param>
        /// <param name="reportExtension">The report format.</param>
        /// <returns>The exported file.</returns>
        Task<MemoryStream> ExportRiskReportAsync(Guid scanId, ICollection<ReportContent> reportContent, ReportExtension reportExtension);

        /// <summary>
        /// Exports the sbom report for the specified risk report and format
        /// </summary>
        /// <param name="scanId">The scan id</param>
        /// <param name="reportType">The report type.</param>
        /// <param name="reportExtension">The report extension.</param>
        /// <returns>The exported file.</returns>
        Task<MemoryStream> ExportSbomReportAsync(Guid scanId, ReportType reportType, ReportExtension reportExtension);
    }
}

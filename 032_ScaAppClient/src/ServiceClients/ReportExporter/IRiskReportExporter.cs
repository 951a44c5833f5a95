using ScaAppClient.ServiceClients.ReportExporter.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ReportExporter
{
    /// <summary>
    /// Interface to communicate with the risk report exporter
    /// </summary>
    public interface IRiskReportExporter
    {
        /// <summary>
        /// Downloads the zip file that contains a combination of all the scan
        /// reports in json or xml format found in riskReport/<code>{id}</code>/exportToZip
        /// </summary>
        /// <param name="scanId">The scan identifier.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <param name="reportPath">The report path.</param>
        /// <param name="reportTypes">The report types.</param>
        /// <param name="reportContents">The report contents.</param>
        /// <param name="reportExtensions">The report extensions.</param>
        /// <returns></returns>
        Task DownloadReports(Guid scanId, string projectName, string reportPath, ICollection<ReportType> reportTypes, ICollection<ReportContent> reportContents, ICollection<ReportExtension> reportExtensions);
    }
}

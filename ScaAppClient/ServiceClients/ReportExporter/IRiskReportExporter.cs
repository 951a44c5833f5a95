/*
 * Downloads a scan's reports under a path built from the report location and project name, using
 * collections of report types, extensions and contents to choose which files to produce.
 */
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ReportExporter
{
    public interface IRiskReportExporter
    {
        Task DownloadReports(Guid scanId, string projectName, string reportPath, ICollection<ReportType> reportTypes, ICollection<ReportExtension> reportExtensions, ICollection<ReportContent> reportContents);
    }
}

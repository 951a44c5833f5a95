/*
 * Declares file-system helpers for report output: building a path from a report location and
 * project name, naming report files, and creating folders.
 */
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using System;

namespace ScaAppClient.FileSystem
{
    public interface IRiskReportFileSystemHelper
    {
        string GetPath(string reportPath, string projectName);

        string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension);

       void CreateFolder(string outputPath);
    }



}

using System;
using System.Diagnostics;
using System.IO;
using ScaAppClient.ServiceClients.ReportExporter.Enums;

namespace ScaAppClient.FileSystem
{
    /// <summary>
    /// Class of helper methods to handle file system operations.
    /// </summary>
    public class ReportFileSystemHelper : IRiskReportFileSystemHelper
    {
        /// <summary>
        /// Builds and returns a full path to the specified directory path if path is not fully qualified,
        /// otherwise returns the path as it is.
        /// </summary>
        /// <param name="path">The directory path.</param>
        /// <param name="projectName">The name of the project related to the directory.</param>
        /// <returns></returns>
        public string GetPath(string path, string projectName)
        {
            // A relative path is placed under the executable's directory plus the project name.
            // For example, "reports" with project "app" gives "<exe dir>/reports/app", while an
            // absolute path is returned unchanged and the project name is dropped.
            return Path.IsPathFullyQualified(path) ? path : Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, path, projectName);
        }

        /// <summary>
        /// Combines the specified report type and extension
        /// </summary>
        /// <param name="scanId">The scan identifier.</param>
        /// <param name="reportType">The report type.</param>
        /// <param name="reportExtension">The report extension.</param>
        /// <returns></returns>
        public string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension)
        {
            // For example, Risk with Json gives "SCA_RiskReport_<scanId>.json"; the GUID keeps
            // names for different scans apart.
            return $"SCA_{reportType}Report_{scanId}.{ResolveExtension(reportExtension)}";
        }

        /// <summary>
        /// Creates a folder for the specified path.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        public void CreateFolder(string outputPath)
        {
            // A null path is ignored rather than raising an error.
            if (outputPath != null && !Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }
        }

        /// <summary>
        /// Resolve the specified extension to its string representation
        /// </summary>
        /// <param name="extension">The report extension.</param>
        /// <returns></returns>
        private static string ResolveExtension(ReportExtension extension)
        {
            // Csv maps to "zip", so CSV exports are saved as zip archives. Any value not listed
            // here throws.
            return extension switch
            {
                ReportExtension.Json => "json",
                ReportExtension.Xml => "xml",
                ReportExtension.Csv => "zip",
                ReportExtension.Pdf => "pdf",
                _ => throw new ArgumentOutOfRangeException(nameof(extension), extension, "Unknown report extension"),
            };
        }
    }
}

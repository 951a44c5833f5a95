using System;
using ScaAppClient.ServiceClients.ReportExporter.Enums;

namespace ScaAppClient.FileSystem
{
    /// <summary>
    /// Interface of helper methods to handle file system operations.
    /// </summary>
    public interface IRiskReportFileSystemHelper
    {
        /// <summary>
        /// Builds and returns a full path to the specified directory path if path is not fully qualified,
        /// otherwise returns the path as it is.
        /// </summary>
        /// <param name="reportPath">The report path.</param>
        /// <param name="projectName">The name of the project related to the directory.</param>
        /// <returns></returns>
        string GetPath(string reportPath, string projectName);

        /// <summary>
        /// Combines the specified report type and extension
        /// </summary>
        /// <param name="scanId">The scan identifier.</param>
        /// <param name="reportType">The report type.</param>
        /// <param name="reportExtension">The report extension.</param>
        /// <returns></returns>
        string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension);

        /// <summary>
        /// Creates a folder for the specified path.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        void CreateFolder(string outputPath);
    }
}

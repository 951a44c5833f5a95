/*
 * Builds output paths and file names for exported reports and creates their output folders.
 */
using System.Diagnostics;
using ScaAppClient.ServiceClients.ReportExporter.Enums;

namespace ScaAppClient.FileSystem;

public class ReportFileSystemHelper : IRiskReportFileSystemHelper
{
    public string GetPath(string path, string projectName)
    {
        // A fully qualified path is returned as is, without projectName. A relative one is
        // combined under the running executable's folder, so "out" and "Proj" give
        // <exeDir>/out/Proj.
        if (Path.IsPathFullyQualified(path))
        {
            return path;
        }

        // Get path of executing file
        return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty,
            path, projectName);
    }

    public string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension)
    {
        // The report type's enum name follows "SCA_". Csv gives a name ending in ".zip".
        return $"SCA_{reportType}Report_{scanId}.{ResolveExtension(reportExtension)}";
    }

    public void CreateFolder(string? outputPath)
    {
        if (outputPath != null && !Directory.Exists(outputPath))
        {
            Directory.CreateDirectory(outputPath);
        }
    }

    private static string ResolveExtension(ReportExtension extension) => extension switch
    {
        ReportExtension.Json => "json",
        ReportExtension.Xml => "xml",
        ReportExtension.Csv => "zip",
        ReportExtension.Pdf => "pdf",
        _ => throw new ArgumentOutOfRangeException(nameof(extension), extension, "Unknown report extension")
    };
}

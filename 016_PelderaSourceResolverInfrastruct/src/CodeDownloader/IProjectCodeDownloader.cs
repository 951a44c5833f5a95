namespace Peldera.SourceResolver.Infrastructure.CodeDownloader;

/// <summary>
/// Implementations are expected to retry downloads and clean up the temporary archive.
/// </summary>
public interface IProjectCodeDownloader
{
    /// <summary>
    /// Downloads the project code archive from the supplied url and extracts it into the project folder.
    /// </summary>
    /// <param name="projectCodeUrl">The permanent url from where the project code shall be downloaded (.zip)</param>
    /// <param name="projectFolderPath">Root path for the projects to be scanned</param>
    Task DownloadAndExtractCode(Uri projectCodeUrl, string projectFolderPath);
}

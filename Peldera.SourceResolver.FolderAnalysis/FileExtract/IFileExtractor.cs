/*
 * Contract for one archive format: a support check by path, and unpacking into a folder.
 */
namespace Peldera.SourceResolver.FolderAnalysis.FileExtract;

public interface IFileExtractor
{
    Task<bool> CanExtract(string archivePath);

    void Extract(string archivePath, string extractedFolderPath, string? filter = null);
}

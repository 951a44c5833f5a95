/*
 * Contract for unpacking archives under a project path and listing the unpacked folders.
 */
namespace Peldera.SourceResolver.FolderAnalysis.FileExtract;

public interface ICompressedFileExtractor
{
    Task<IReadOnlyList<string>> ExtractArchives(string projectPath);
}

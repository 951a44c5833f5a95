/*
 * Contract for choosing an extractor for an archive path, or null when none fits.
 */
namespace Peldera.SourceResolver.FolderAnalysis.FileExtract;

public interface IFileExtractorFactory
{
    Task<IFileExtractor?> GetExtractor(string archivePath);
}

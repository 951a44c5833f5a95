/*
 * Returns the first extractor, in injected order, whose signature check accepts the file, and
 * falls back to the zip extractor when none does.
 */
using Peldera.SourceResolver.FolderAnalysis.FileExtract.Extractors;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract;

public sealed class FileExtractorFactory : IFileExtractorFactory
{
    private readonly IEnumerable<IFileExtractor> _fileExtractors;

    public FileExtractorFactory(IEnumerable<IFileExtractor> fileExtractors)
    {
        _fileExtractors = fileExtractors;
    }

    public async Task<IFileExtractor?> GetExtractor(string archivePath)
    {
        foreach (var fileExtractor in _fileExtractors)
        {
            if (await fileExtractor.CanExtract(archivePath))
            {
                return fileExtractor;
            }
        }

        // This is reached when no check matched. A zip extractor is still returned if one is
        // registered, and null only when none is.
        return _fileExtractors.FirstOrDefault(e => e is ZipFileExtractor);
    }
}

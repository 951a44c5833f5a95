/*
 * Unpacks a zip archive into a folder by passing the archive path, destination and optional filter
 * to one FastZip instance, which is created in the constructor and reused on every call.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract;

public sealed class ZipFileExtractor : IFileExtractor
{
    private readonly FastZip _zipProvider;

    public ZipFileExtractor()
    {
        _zipProvider = new FastZip();
    }

    public void ExtractZip(
        string archive,
        string extractedFolderPath,
        string? filter = null)
    {
        _zipProvider.ExtractZip(archive, extractedFolderPath, filter);
    }
}

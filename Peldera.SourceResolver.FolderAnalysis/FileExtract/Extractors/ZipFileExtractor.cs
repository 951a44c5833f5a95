/*
 * Unpacks zip archives with SharpZipLib's FastZip and recognises them by the leading "PK" bytes of
 * the zip format.
 */
using System.IO.Abstractions;
using ICSharpCode.SharpZipLib.Zip;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract.Extractors;

public sealed class ZipFileExtractor : BaseFileExtractor
{
    /// <summary>
    /// One FastZip instance is kept for the extractor's lifetime and reused for every archive.
    /// </summary>
    private readonly FastZip _zipProvider;

    public ZipFileExtractor(IFileSystem fileSystem) : base(fileSystem)
    {
        _zipProvider = new FastZip();
    }

    public override void Extract(string archivePath, string extractedFolderPath, string? filter = null)
    {
        // The optional filter is passed straight to FastZip as its file filter.
        _zipProvider.ExtractZip(archivePath, extractedFolderPath, filter);
    }

    protected override bool ValidateMagicBytes(int read, byte[] buffer)
    {
        return read >= 2 && buffer[0] == 'P' && buffer[1] == 'K';
    }
}

/*
 * Unpacks gzip files by reading the decompressed stream as a tar archive, and recognises them by
 * the gzip signature bytes.
 */
using System.IO.Abstractions;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract.Extractors;

public sealed class GzFileExtractor : BaseFileExtractor
{
    private readonly IFileSystem _fileSystem;

    public GzFileExtractor(IFileSystem fileSystem) : base(fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public override void Extract(string archivePath, string extractedFolderPath, string? filter = null)
    {
        // The decompressed data is always parsed as tar, and entry names are decoded as UTF-8.
        using var tarArchive = TarArchive.CreateInputTarArchive(new GZipInputStream(_fileSystem.File.OpenRead(archivePath)), System.Text.Encoding.UTF8);

        tarArchive.ExtractContents(extractedFolderPath);
    }

    protected override bool ValidateMagicBytes(int read, byte[] buffer)
    {
        // Both bytes must have been read and must match the gzip header pair, 0x1F then 0x8B, in
        // that order.
        return read >= 2 && buffer[0] == 0x1F && buffer[1] == 0x8B;
    }
}

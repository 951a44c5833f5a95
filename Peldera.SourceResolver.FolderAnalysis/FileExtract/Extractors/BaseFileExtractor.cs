/*
 * Base for extractors that decide whether they support a file from its first two bytes and leave
 * the unpacking to subclasses.
 */
using System.IO.Abstractions;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract.Extractors;

public abstract class BaseFileExtractor : IFileExtractor
{
    public BaseFileExtractor(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public async Task<bool> CanExtract(string archivePath)
    {
        var buffer = new byte[2];
        await using var stream = _fileSystem.File.OpenRead(archivePath);
        // A file shorter than two bytes gives a smaller count, so ValidateMagicBytes receives read
        // and must check it before trusting the buffer.
        var read = await stream.ReadAsync(buffer);

        return ValidateMagicBytes(read, buffer);
    }

    public abstract void Extract(string archivePath, string extractedFolderPath, string? filter = null);

    protected abstract bool ValidateMagicBytes(int read, byte[] buffer);
    
    private readonly IFileSystem _fileSystem;
}

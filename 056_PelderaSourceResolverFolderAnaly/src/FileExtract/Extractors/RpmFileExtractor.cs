/*
 * Extracts files from an RPM archive into a destination folder, streaming each entry through one
 * pooled 64 KB buffer. Entries come from RpmArchiveReader filtered by the optional pattern, and
 * each one is checked against the entry limit, resolved under the extraction root, and then copied
 * while the budget and compression ratio are checked on every read. Any limit breach throws
 * InvalidOperationException, and files already written stay in place.
 */
using Community.Archives.Rpm;
using System;
using System.IO;
using Peldera.SourceResolver.Infrastructure;
using System.Buffers;
using System.IO.Abstractions;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract.Extractors;

public sealed class RpmFileExtractor : BaseFileExtractor
{
    private readonly IFileSystem _fileSystem;

    public RpmFileExtractor(IFileSystem fileSystem) : base(fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public override async Task Extract(string archivePath, string extractedFolderPath, ExtractionBudget extractionBudget, string? filter = null)
    {
        await using var rpmFileStream = _fileSystem.File.OpenRead(archivePath);
        var rpmFileReader = new RpmArchiveReader();

        // Ensure root path ends with separator for accurate prefix checking
        var root = _fileSystem.Path.GetFullPath(extractedFolderPath);
        // Appending the separator stops a sibling such as /data/out2 from passing a prefix test
        // against /data/out.
        var rootWithSep = root.EndsWith(_fileSystem.Path.DirectorySeparatorChar)
            ? root
            : root + _fileSystem.Path.DirectorySeparatorChar;

        // Track extraction stats
        int entryCount = 0;
        long totalUncompressedSize = 0;

        byte[] buffer = ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            await foreach (var entry in rpmFileReader.GetFileEntriesAsync(rpmFileStream, filters: new[] { filter ?? ".*" }))
            {
                // The entry is counted before the limit check, so with MaxEntries 3 the fourth
                // entry throws after three files have been written.
                entryCount++;

                // Check entry count limit
                if (entryCount > extractionBudget.MaxEntries)
                {
                    throw new InvalidOperationException($"The number of entries in the archive exceeds the maximum allowed number of entries ({extractionBudget.MaxEntries})");
                }

                var filePath = _fileSystem.Path.GetFullPath(_fileSystem.Path.Combine(root, entry.Name));
                // An entry that resolves to the root itself also fails, because the root path
                // lacks the trailing separator.
                if (!filePath.StartsWith(rootWithSep))
                {
                    throw new InvalidOperationException("Entry path escapes extraction root: " + entry.Name);
                }

                // Ensure the directory structure exists inside the destination base folder
                _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(filePath) ?? string.Empty);

                await using var output = _fileSystem.File.Create(filePath);

                // Extract to the resolved path with buffered I/O (64KB)
                int bytesRead;
                while ((bytesRead = await entry.Content.ReadAsync(buffer.AsMemory(), default)) > 0)
                {
                    extractionBudget.Consume(bytesRead);
                    totalUncompressedSize += bytesRead;
                    output.Write(buffer, 0, bytesRead);
                    // The ratio is output written so far over compressed bytes consumed. For
                    // example, 5 MB written after 50 KB read gives 100, which throws if MaxRatio
                    // is 50. The Position check avoids dividing by zero.
                    if (rpmFileStream.Position > 0 && (float)totalUncompressedSize / rpmFileStream.Position > extractionBudget.MaxRatio)
                    {
                        throw new InvalidOperationException($"The compression ratio of the archive exceeds the maximum allowed ratio of {extractionBudget.MaxRatio}.");
                    }
                }
            }
        }
        finally
        {
            // Runs on success and on every throw, and clears the buffer so extracted bytes do not
            // linger in the shared pool.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }

    protected override bool ValidateMagicBytes(int read, byte[] buffer)
    {
        // Requires four bytes actually read before comparing, so a short file is rejected instead
        // of matching leftover buffer contents.
        return read >= 4 &&
               buffer[0] == 0xED && buffer[1] == 0xAB &&
               buffer[2] == 0xEE && buffer[3] == 0xDB;
    }
}

/*
 * Fingerprints .js files by copying the stream into a byte array and passing it, tagged
 * FileType.Js, to the calculator's CalculateCommentlessAndSpacelessFileHash. A single static
 * MemoryStream is recycled between calls across all instances.
 */
using System.IO.Abstractions;
using Peldera.FileHashing.FileHashesCalculator;
using Peldera.FileHashing.FileHashesCalculator.FileCleaners;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using System.Runtime.CompilerServices;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;

public sealed class JavascriptSha1Collector : FingerprintCollectorBase
{
    private static MemoryStream? _reusedStream;

    public JavascriptSha1Collector(IFileSystem fileSystem, IFileHashesCalculator fileHashesCalculator, IExtendedLogger logger) :
        base(FilePattern, FingerprintType.JavascriptSha1, fileSystem, logger)
    {
        _fileHashesCalculator = fileHashesCalculator;
    }

    private static ScanFilePattern FilePattern { get; } = new("*.js");

    private readonly IFileHashesCalculator _fileHashesCalculator;

    protected override Fingerprint CollectFingerprintForFileStream(Stream fileStream)
    {
        return new Fingerprint
        {
            Value = _fileHashesCalculator.CalculateCommentlessAndSpacelessFileHash(GetFileBytes(fileStream), FileType.Js),
            Type = FingerprintType
        };
    }

    private static byte[] GetFileBytes(Stream fileStream)
    {
        // Exchange takes the shared buffer and leaves null in its place, so two concurrent calls
        // never copy into the same stream. A caller that finds null allocates its own.
        var memoryStream = Interlocked.Exchange(ref _reusedStream, null);
    
        if (memoryStream is not null)
        {
            // Clears the old content while keeping the capacity the stream has already grown to.
            memoryStream.SetLength(0);
        }
        else
        {
            memoryStream = new MemoryStream(1024);
        }
    
        fileStream.CopyTo(memoryStream);
        // ToArray copies the content, so the returned bytes stay valid after the stream is put
        // back and reused.
        var array = memoryStream.ToArray();
        // Whichever call finishes last leaves its stream for the next caller, and the other
        // streams are dropped.
        _reusedStream = memoryStream;
    
        return array;
    }
}

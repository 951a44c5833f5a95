/*
 * Collector that, for paths matching the "*" pattern, hashes the whole open file stream with
 * CalculateSha1 and tags the result as a Sha1 fingerprint.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Peldera.FileHashing.Extensions;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;

public sealed class Sha1Collector : FingerprintCollectorBase
{
    public Sha1Collector(IFileSystem fileSystem, IExtendedLogger logger) :
        base(FilePattern, FingerprintType.Sha1, fileSystem, logger)
    {
    }

    private static ScanFilePattern FilePattern { get; } = new("*");

    /// <summary>
    /// The stream arrives freshly opened by the base class and is disposed there after this method
    /// returns.
    /// </summary>
    protected override Fingerprint CollectFingerprintForFileStream(Stream fileStream)
    {
        return new Fingerprint
        {
            Value = fileStream.CalculateSha1(),
            Type = FingerprintType
        };
    }
}

/*
 * Shared flow for fingerprint collectors. A subclass supplies a file pattern, a fingerprint type
 * and a function from an open stream to a fingerprint. This base checks the path, opens the file
 * for reading, and turns read or hashing failures into a logged warning and a null result.
 * ShouldCollectFingerprints lets callers skip files the pattern does not match.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;

public abstract class FingerprintCollectorBase : IFingerprintCollector
{
    /// <summary>
    /// The pattern is matched against the exception's message text, so only a message in exactly
    /// this wording counts as a locked file. Any other IO error falls through to the general
    /// handler.
    /// </summary>
    private const string FileLockedExceptionPattern = "The process cannot access the file '.*' because it is being used by another process";

    private static readonly Regex FileLockedExceptionRegex = new(FileLockedExceptionPattern, RegexOptions.Compiled);

    private readonly ScanFilePattern _collectionPattern;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public FingerprintType FingerprintType { get; }

    protected FingerprintCollectorBase(ScanFilePattern collectionPattern, FingerprintType fingerprintType, IFileSystem fileSystem, IExtendedLogger logger)
    {
        FingerprintType = fingerprintType;
        _fileSystem = fileSystem;
        _collectionPattern = collectionPattern;
        _logger = logger;
    }

    public async Task<Fingerprint?> CollectFileFingerprintAsync(string filePath)
    {
        Ensure.NotNullOrWhitespace(nameof(filePath), filePath);
        // These checks sit outside the try, so whatever they throw reaches the caller instead of
        // becoming a null result.
        Ensure.FileExists(filePath);

        try
        {
            await using var fileStream = _fileSystem.File.OpenRead(filePath);
            // The stream is disposed as soon as the subclass returns, so
            // CollectFingerprintForFileStream must finish reading synchronously.
            return CollectFingerprintForFileStream(fileStream);
        }
        catch (IOException exception) when (FileLockedExceptionRegex.IsMatch(exception.Message))
        {
            _logger.Warning($"File locked {filePath}", exception);
            return null;
        }
        catch (Exception exception)
        {
            _logger.Warning($"Error processing file {filePath}", exception);
            return null;
        }
    }

    public bool ShouldCollectFingerprints(string filePath)
    {
        Ensure.NotNullOrWhitespace(nameof(filePath), filePath);

        return _collectionPattern.IsMatchingAnyPattern(filePath);
    }

    protected abstract Fingerprint? CollectFingerprintForFileStream(Stream fileStream);
}

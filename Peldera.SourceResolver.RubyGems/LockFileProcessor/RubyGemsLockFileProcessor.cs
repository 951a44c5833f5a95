/*
 * Reads a lock file through the file-system abstraction, hands the text to the parser, then has
 * the converter fill the resolution service from the parser. The converter reads whatever state
 * ProcessFile left in the shared parser, so ProcessFile must run first.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor;

public sealed class RubyGemsLockFileProcessor : IRubyGemsLockFileProcessor
{
    private readonly IFileSystem _fileSystem;
    private readonly IRubyGemsLockFileParser _parser;
    private readonly IRubyGemsLockFileConverter _converter;
    private readonly IExtendedLogger _logger;
    private readonly CancellationTokenContext _cancellationToken;

    public RubyGemsLockFileProcessor(
        IFileSystem fileSystem,
        IRubyGemsLockFileParser parser,
        IRubyGemsLockFileConverter converter,
        IExtendedLogger logger,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _fileSystem = fileSystem;
        _parser = parser;
        _converter = converter;
        _logger = logger;
        // The scan's token is fetched once at construction and reused for every file read.
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task ProcessLockFile(IDependencyResolutionService resolutionService, string lockFilePath,
        bool isDevelopment)
    {
        // The read receives the scan's combined cancellation token.
        var stringContent = await _fileSystem.ReadFileAsync(lockFilePath, _logger, _cancellationToken.CombinedCancellationToken);
        _logger.Debug("Processing lock file '" + lockFilePath + "'");
        // The path is passed along with the content, alongside the text to parse.
        _parser.ProcessFile(stringContent, lockFilePath);
        _converter.FillDependencies(_parser, resolutionService, isDevelopment);
    }
}

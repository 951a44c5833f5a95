/*
 * Reads a lock file and feeds it through the parser and then the converter. The parser instance is
 * shared by both steps: ProcessFile fills it, and FillDependencies reads from it. Because of this,
 * the two calls must stay in this order.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor;

public sealed class RubyGemsLockFileProcessor : IRubyGemsLockFileProcessor
{
    private readonly IFileSystem _fileSystem;
    private readonly IRubyGemsLockFileParser _parser;
    private readonly IRubyGemsLockFileConverter _converter;
    private readonly IExtendedLogger _logger;

    public RubyGemsLockFileProcessor(IFileSystem fileSystem, IRubyGemsLockFileParser parser,
        IRubyGemsLockFileConverter converter, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _parser = parser;
        _converter = converter;
        _logger = logger;
    }

    public void ProcessLockFile(IDependencyResolutionService resolutionService, string lockFilePath,
        bool isDevelopment)
    {
        // Blocks on the async read. A failure surfaces here as an exception, which the resolver's
        // catch blocks handle.
        var fileContents = _fileSystem.ReadFileAsync(lockFilePath).Result;
        _logger.Debug($"Processing lock file '{lockFilePath}'");
        _parser.ProcessFile(fileContents, lockFilePath);
        // Uses the parser state that was set by the ProcessFile call just before.
        _converter.FillDependencies(_parser, resolutionService, isDevelopment);
    }
}

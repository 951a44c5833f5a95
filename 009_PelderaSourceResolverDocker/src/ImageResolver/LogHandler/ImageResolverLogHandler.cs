/*
 * Default log handler for the image-resolver CLI. It lists the *.log files directly inside the
 * logs directory, skipping subfolders, and writes one info line per file, leaving the files in
 * place. A missing directory yields an empty list, so nothing is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.ImageResolver.LogHandler;

public sealed class ImageResolverLogHandler : IImageResolverLogHandler
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public ImageResolverLogHandler(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// Only the path is logged; the file content is never read.
    /// </summary>
    private void HandleLog(string logFile)
    {
        _logger.Info($"Handling image resolver cli log file {logFile}");
    }

    public void CollectLogFiles(string logsDirectory)
    {
        foreach (var log in EnumerateLogFiles(logsDirectory))
        {
            HandleLog(log);
        }
    }

    private IEnumerable<string> EnumerateLogFiles(string logsDirectory)
    {
        return !_fileSystem.DirectoryExists(logsDirectory)
            ? Array.Empty<string>()
            : _fileSystem.EnumerateFiles(logsDirectory, "*.log", SearchOption.TopDirectoryOnly);
    }
}

/*
 * Uploads each *.log file from the image-resolver logs directory to the configured S3 bucket. Each
 * upload gets a new object name built from the scan id, a fixed marker and a GUID, so runs do not
 * reuse names. All uploads start together, and CollectLogFiles blocks until every one finishes. A
 * failed read or upload surfaces as an AggregateException from Task.WaitAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.Decorators;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.S3Storage;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Docker.ImageResolver.LogHandler;

public sealed class ImageResolverS3LogDecorator : IImageResolverLogHandler
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IWriteToS3Configuration _writeToS3Configuration;
    private readonly IS3StorageService _s3StorageService;

    public ImageResolverS3LogDecorator(IExtendedLogger logger,
                                       IFileSystem fileSystem,
                                       IScanArgumentsProvider scanArgumentsProvider,
                                       IWriteToS3Configuration writeToS3Configuration,
                                       IS3StorageService s3StorageService)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _writeToS3Configuration = writeToS3Configuration;
        _s3StorageService = s3StorageService;
    }

    public void CollectLogFiles(string logsDirectory)
    {
        // ToArray forces every upload to start before the wait begins; an empty directory waits on
        // an empty array and returns at once.
        Task.WaitAll(EnumerateLogFiles(logsDirectory).Select(HandleLog).ToArray());
    }

    private Task HandleLog(string log)
    {
        var bucket = _writeToS3Configuration.BucketName;
        var filename = $"{_scanArguments.ScanId.ToString()}_image_resolver_{Guid.NewGuid()}.log";
        _logger.Info($"Uploading image resolver cli log file {log} as {filename} to {bucket}");

        // ContinueWith yields a Task<Task>, and Unwrap turns it into the upload task itself.
        // content.Result rethrows a read failure inside the continuation, which then fails the
        // returned task.
        return _fileSystem.ReadFileAsync(log).ContinueWith(content =>
                           _s3StorageService.UploadObjectAsync(content.Result, filename, bucket)).Unwrap();
    }

    private IEnumerable<string> EnumerateLogFiles(string logsDirectory)
    {
        return !_fileSystem.DirectoryExists(logsDirectory)
            ? Array.Empty<string>()
            : _fileSystem.EnumerateFiles(logsDirectory, "*.log", SearchOption.TopDirectoryOnly);
    }
}

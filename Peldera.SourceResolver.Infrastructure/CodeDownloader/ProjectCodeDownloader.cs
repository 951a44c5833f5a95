/*
 * Fetches a scan's project archive over HTTP, either from the scan's own download URL or from a
 * presigned URL obtained from the repostore gRPC service. It streams the archive into a uniquely
 * named zip inside the project folder, extracts it there and deletes the zip.
 * DownloadAndExtractCode drives the sequence: log and time the start, prepare the folder and zip
 * path, then download the sources through a Polly retry policy. When the files-group flag is on,
 * it repeats the same steps for a binaries archive into the same folder. All network and disk I/O
 * share the scan-wide cancellation token taken in the constructor.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Abstractions;
using System.Net.Http;
using System.Threading.Tasks;
using GrpcRepostoreSourcesFetcher;
using Grpc.Core;
using ICSharpCode.SharpZipLib.Zip;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Polly;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader
{
    public sealed class ProjectCodeDownloader : IProjectCodeDownloader
    {
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Passed to Polly as the retry count, so the default of 5 allows one first try plus five
        /// retries.
        /// </summary>
        private readonly int _maximumNumberOfAttempts;
        /// <summary>
        /// Captured once at construction, so every read, write and HTTP call made by this instance
        /// observes the same scan-wide cancellation.
        /// </summary>
        private readonly CancellationTokenContext _scanCancellationToken;
        private readonly RepostoreSourcesFetcherService.RepostoreSourcesFetcherServiceClient _repostoreSourcesFetcherServiceClient;
        private readonly IFeatureFlagsProvider _featureFlagsProvider;

        public ProjectCodeDownloader(
            IExtendedLogger logger,
            ICancellationTokenProvider cancellationTokenProvider,
            IFileSystem fileSystem,
            RepostoreSourcesFetcherService.RepostoreSourcesFetcherServiceClient repostoreSourcesFetcherServiceClient,
            IFeatureFlagsProvider featureFlagsProvider,
            int maximumNumberOfAttempts = 5
        )
        {
            _logger = logger;
            _fileSystem = fileSystem;
            _maximumNumberOfAttempts = maximumNumberOfAttempts;
            _scanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();
            _repostoreSourcesFetcherServiceClient = repostoreSourcesFetcherServiceClient;
            _featureFlagsProvider = featureFlagsProvider;
        }
        
        public async Task DownloadAndExtractCode(IScanArguments scanArguments, string projectFolderPath)
        {
            // Time since the request was stamped, or zero when no timestamp was set. It feeds both
            // the start log and the ScanTimeToStart metric, in milliseconds.
            var elapsedTimeInNanoseconds = ExtractElapsedTime(scanArguments.RequestTimestampUtc);
            var replaceWorkerProjectDownloadEnabled = scanArguments.ReplaceWorkerProjectDownloadEnabled;
            var filesGroupUploadEnabled = _featureFlagsProvider.GetFeatureFlags().FilesGroupUploadEnabled;
            // Only a label for logs and error messages: "repostore" whenever either flag routes
            // the download there, otherwise the scan's direct URL.
            var source = (replaceWorkerProjectDownloadEnabled || filesGroupUploadEnabled) ? "repostore" : scanArguments.ProjectDownloadUrl.ToString();

            _logger.Info(
                $"Starting dependency resolution after {elapsedTimeInNanoseconds:g}",
                new
                {
                    ElapsedTimeInSeconds = elapsedTimeInNanoseconds.TotalSeconds,
                    Source = source
                }
            );

            _logger.BuildMetric("ScanTimeToStart").WithMillisecondsValue(elapsedTimeInNanoseconds.TotalMilliseconds).Send();

            string zipFilePath;
            // Folder and zip-path failures are wrapped on their own so the message tells them
            // apart from download failures. The zip gets a fresh GUID name so it cannot clash with
            // project files.
            try
            {
                CreateDirectoryIfDoesNotExists(projectFolderPath);

                zipFilePath = CreateZipFilePath(projectFolderPath);
            }
            catch (Exception zipCreationFileException)
            {
                var exceptionMessage = $"Failed to download project sources from {source} when creating zip directory";
                _logger.Error(exceptionMessage, zipCreationFileException);
                throw new ProjectDownloadException(exceptionMessage, zipCreationFileException);
            }

            try
            {
                // Sources always come first, and the repostore endpoint is used when either flag
                // is set. The await using disposes the HTTP content stream once it has been copied
                // to disk.
                await using var remoteZipFile = await DownloadRemoteZipFileAndRetryOnFailure(scanArguments, binaries: false, replaceWorkerProjectDownloadEnabled, replaceWorkerProjectDownloadEnabled || filesGroupUploadEnabled);

                await StoreRemoteZipFileInDisk(remoteZipFile, zipFilePath);
                
                // Extraction deletes the zip even when it fails, which frees zipFilePath for the
                // binaries pass below to reuse.
                ExtractAndDeleteZipFile(zipFilePath, projectFolderPath);
            }
            catch (Exception ex)
            {
                // Any failure in download, store or extract reaches callers only as a
                // ProjectDownloadException, with the original as its inner exception.
                var exceptionMessage = $"Failed to download project sources from {source}";
                _logger.Error(exceptionMessage, ex);
                throw new ProjectDownloadException(exceptionMessage, ex);
            }

            // Binaries are fetched only under the files-group flag, and always from repostore.
            // They extract into the same folder, so an entry with the same relative path as a
            // source file overwrites it.
            if(filesGroupUploadEnabled){
                try
                {
                    await using var remoteZipFile = await DownloadRemoteZipFileAndRetryOnFailure(scanArguments, binaries: true, replaceWorkerProjectDownloadEnabled, useRepostoreEndpoint: true);

                    await StoreRemoteZipFileInDisk(remoteZipFile, zipFilePath);
                    
                    ExtractAndDeleteZipFile(zipFilePath, projectFolderPath);
                }
                catch (ProjectBinariesDownloadException ex)
                {
                    // An empty binaries archive is not an error: it is logged at Info and the scan
                    // goes on with sources alone. It arrives here without retries because the
                    // policy excludes this exception type.
                    _logger.Info(ex.Message, ex);
                }
                catch (Exception ex)
                {
                    var exceptionMessage = "Failed to download project binaries sources from repostore";
                    _logger.Error(exceptionMessage, ex);
                    throw new ProjectDownloadException(exceptionMessage, ex);
                }
            }
        }

        /// <summary>
        /// Opens the zip read-only, extracts every entry, and then always tries to delete the zip.
        /// Extraction errors are logged and rethrown unchanged, and files written before the
        /// failure stay on disk. A failed delete is only logged, so it never hides the extraction
        /// exception.
        /// </summary>
        private void ExtractAndDeleteZipFile(string zipFilePath, string destinationDirectoryPath)
        {
            try
            {
                // IsStreamOwner makes the ZipFile close the FileStream when it is disposed.
                using (var fileStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read))
                using (var zipFile = new ZipFile(fileStream) { IsStreamOwner = true })
                {
                    ExtractZipFileToDirectory(zipFile, destinationDirectoryPath);
                }
            }
            catch (Exception extractionException)
            {
                _logger.Warning($"Failed to extract the downloaded project archive file ({zipFilePath}) to the specified path: {destinationDirectoryPath}", extractionException);

                throw;
            }
            finally
            {
                try
                {
                    if (_fileSystem.File.Exists(zipFilePath))
                    {
                        _fileSystem.File.Delete(zipFilePath);
                    }
                }
                catch (Exception deleteException)
                {
                    _logger.Warning($"Failed to delete the temporary project archive file from {zipFilePath}", deleteException);
                }
            }
        }

        private void CreateDirectoryIfDoesNotExists(string projectFolderPath)
        {
            if (!_fileSystem.Directory.Exists(projectFolderPath))
            {
                _fileSystem.Directory.CreateDirectory(projectFolderPath);
            }
        }

        /// <summary>
        /// Copies the response stream to disk in chunks of at least 64 KiB, checking the scan's
        /// cancellation token on each read and write. FileMode.Create truncates any file already at
        /// the path, and FileShare.Read lets others read it while it is written. Every failure,
        /// cancellation included, is rethrown as an IOException wrapping the cause.
        /// </summary>
        private async Task StoreRemoteZipFileInDisk(Stream remoteZipFile, string zipFilePath)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(65536);

            try
            {
                var fileStream = _fileSystem.FileStream.New(zipFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                await using (fileStream)
                {
                    int bytesRead;
                    while ((bytesRead = await remoteZipFile.ReadAsync(buffer, _scanCancellationToken.ScanCombinedCancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), _scanCancellationToken.ScanCombinedCancellationToken);
                    }
                }
            }
            catch (Exception exception)
            {
                throw new IOException("Failed to store remote zip file (stream) in disk.", exception);
            }
            finally
            {
                // Clearing the array on return keeps downloaded bytes from reaching the pool's
                // next renter.
                ArrayPool<byte>.Shared.Return(buffer, true);
            }
        }

        /// <summary>
        /// Wraps DownloadRemoteZipFile in a Polly policy. An unreadable stream, or any exception
        /// except ProjectBinariesDownloadException, triggers a retry after 2^n seconds. With the
        /// default 5 retries the waits are 2, 4, 8, 16 and 32 seconds, about 62 seconds in all.
        /// When the retries run out, the last exception is rethrown, or the last unreadable stream
        /// is returned.
        /// </summary>
        private async Task<Stream> DownloadRemoteZipFileAndRetryOnFailure(IScanArguments scanArguments, bool binaries, bool replaceWorkerProjectDownloadEnabled, bool useRepostoreEndpoint)
        {
            return await Policy
                .HandleResult<Stream>(stream => !stream.CanRead)
                .Or<Exception>(ex => ex is not ProjectBinariesDownloadException)
                .WaitAndRetryAsync(
                    _maximumNumberOfAttempts,
                    retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt))
                ).ExecuteAsync(() => DownloadRemoteZipFile(scanArguments, binaries, replaceWorkerProjectDownloadEnabled, useRepostoreEndpoint));
        }

        private async Task<Stream> DownloadRemoteZipFile(IScanArguments scanArguments, bool binaries, bool replaceWorkerProjectDownloadEnabled, bool useRepostoreEndpoint)
        {
            HttpResponseMessage response = null;
            try
            {
                using var httpClient = new HttpClient();

                // The repostore lookup runs inside the retried delegate, so each attempt asks for
                // a fresh presigned URL under a new correlation id.
                var projectDownloadUrl = useRepostoreEndpoint ? await GetRepostoreSources(scanArguments.TenantId, scanArguments.ScanId, binaries) : scanArguments.ProjectDownloadUrl.ToString();

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk rather than buffered in memory.
                response = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, projectDownloadUrl), HttpCompletionOption.ResponseHeadersRead, _scanCancellationToken.ScanCombinedCancellationToken);

                // A non-success status throws HttpRequestException here, which the policy retries.
                response.EnsureSuccessStatusCode();

                var contentStreamTask = response.Content.ReadAsStreamAsync();

                var contentStream = await contentStreamTask;
                
                if (useRepostoreEndpoint && binaries)
                {
                    // Only an explicit Content-Length of 0 counts as empty. A missing header gives
                    // null and lets the stream through.
                    var isEmptyStream = response.Content.Headers.ContentLength == 0;
                    if (isEmptyStream)
                    {
                        var exceptionMessage = "Failed to download project binaries zip - empty content";
                        throw new ProjectBinariesDownloadException(exceptionMessage, null);    
                    }
                }

                return contentStream;
            }
            catch (Exception ex)
            {
                // The response, if one was received, is disposed so its connection is released.
                // The exception is logged and rethrown for the retry policy to judge.
                _logger.Error("Failed to get remote zip file.", ex);
                response?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Asks the repostore service for a presigned URL to the scan's sources, or to its SCA
        /// binaries when binaries is true, keyed by tenant and scan. A blank URL becomes a plain
        /// Exception, which the retry policy treats as retryable. Every failure is logged as a
        /// warning and rethrown unchanged.
        /// </summary>
        private async Task<string> GetRepostoreSources(string tenantId, string scanId, bool binaries)
        {
            try
            {
                var request = new GetSourcesForScanRequest
                    { TenantId = tenantId, ScanId = scanId };

                // Each call is tagged with a new GUID correlation id and a fixed service name.
                var metadata = new Metadata
                {
                    { "x-correlation-id", Guid.NewGuid().ToString() },
                    { "x-service-name", "source-resolver" }
                };
                
                GetSourcesForScanResponse repostoreResponse;
                if(!binaries){
                    repostoreResponse =
                    await _repostoreSourcesFetcherServiceClient.GetSourcesForScanAsync(request, metadata);
                }else{
                    repostoreResponse =
                    await _repostoreSourcesFetcherServiceClient.GetSCABinariesForScanAsync(request, metadata);
                }
                
                if (string.IsNullOrWhiteSpace(repostoreResponse.PresignedURL))
                {
                    var exceptionMessage = $"No project {(!binaries ? "sources" : "binaries sources")} to fetch from repostore";
                    _logger.Warning(exceptionMessage);
                    throw new Exception(exceptionMessage);
                }

                return repostoreResponse.PresignedURL;
            }
            catch (Exception ex)
            {
                var exceptionMessage = $"Failed to fetch project {(!binaries ? "sources" : "binaries sources")} from repostore";
                _logger.Warning(exceptionMessage, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the absolute gap between now and the request timestamp. Duration() makes a
        /// timestamp 30 seconds ahead count as 30 seconds, the same as one 30 seconds past. An
        /// unset timestamp (default DateTime) or any exception gives zero.
        /// </summary>
        private TimeSpan ExtractElapsedTime(DateTime requestTimestampUtc)
        {
            try
            {
                return requestTimestampUtc != default
                    ? (DateTime.UtcNow - requestTimestampUtc).Duration()
                    : TimeSpan.Zero;
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to extract elapsed time", ex);
                return TimeSpan.Zero;
            }
        }

        private string CreateZipFilePath(string scanDirectory)
        {
            // Format "N" yields 32 hex digits without hyphens, a name that will not repeat between
            // calls.
            var fileName = Guid.NewGuid().ToString("N");
            return _fileSystem.Path.Combine(scanDirectory, $"{fileName}.zip");
        }

        /// <summary>
        /// Writes every entry under destinationDirectoryPath, creating folders as needed and
        /// overwriting existing files.
        /// </summary>
        private void ExtractZipFileToDirectory(ZipFile zipFile, string destinationDirectoryPath)
        {
            var buffer = ArrayPool<byte>.Shared.Rent(65536);

            try
            {
                var destinationFullPath = _fileSystem.Path.GetFullPath(destinationDirectoryPath);
                // The trailing separator makes the prefix check below exact. With destination
                // /work/p, an entry resolving to /work/p2/x starts with /work/p but not with
                // /work/p/, so it is rejected.
                if (!destinationFullPath.EndsWith(_fileSystem.Path.DirectorySeparatorChar))
                {
                    destinationFullPath += _fileSystem.Path.DirectorySeparatorChar;
                }

                foreach (ZipEntry entry in zipFile)
                {
                    // Resolving ".." segments before the comparison means an entry named ../../x
                    // lands outside the destination and is caught below; case is ignored.
                    var entryFullPath = _fileSystem.Path.GetFullPath(_fileSystem.Path.Combine(destinationDirectoryPath, entry.Name));

                    if (!entryFullPath.StartsWith(destinationFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Extracting file outside of destination directory is not allowed.");
                    }

                    if (entry.IsDirectory)
                    {
                        // When the entry name ends with a separator, GetDirectoryName returns the
                        // entry's own folder.
                        var directoryPath = _fileSystem.Path.GetDirectoryName(entryFullPath);
                        if (!_fileSystem.Directory.Exists(directoryPath))
                        {
                            _fileSystem.Directory.CreateDirectory(directoryPath);
                        }
                    }
                    else
                    {
                        // File entries get their parent folder created first, since an archive
                        // need not list directory entries.
                        var directoryPath = _fileSystem.Path.GetDirectoryName(entryFullPath);
                        if (!_fileSystem.Directory.Exists(directoryPath))
                        {
                            _fileSystem.Directory.CreateDirectory(directoryPath);
                        }

                        // FileMode.Create replaces a same-named file, which is how binaries
                        // overwrite sources.
                        using (var fileStream = _fileSystem.FileStream.New(entryFullPath, FileMode.Create, FileAccess.Write))
                        using (var zipStream = zipFile.GetInputStream(entry))
                        {
                            int bytesRead;
                            while ((bytesRead = zipStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer, true);
            }
        }
    }
}

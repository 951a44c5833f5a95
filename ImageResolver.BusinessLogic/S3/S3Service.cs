/*
 * Uploads a local file to an S3 bucket and reports the outcome as a boolean. The file is read
 * whole through the file system abstraction and then passed as bytes to the storage service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ImageResolver.BusinessLogic.FileSystem;
using Peldera.Collectors.Storage.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.BusinessLogic.S3
{
    public class S3Service : IS3Service
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IS3StorageService _s3StorageService;

        public S3Service(IFileSystem fileSystem, IExtendedLogger logger, IS3StorageService s3StorageService)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _s3StorageService = s3StorageService;
        }
        
        public async Task<bool> UploadToS3(string filePath, string s3FilePath, string bucketName, bool overWrite = true)
        {
            _logger.Info($"Going to upload syft output to bucket {bucketName} and path {s3FilePath}", new { bucketName, path = s3FilePath});
            var fileBytes = _fileSystem.ReadFileBytes(filePath);

            // A null read is treated as a missing file: the method logs a warning and returns
            // false without attempting an upload.
            if (fileBytes == null)
            {
                _logger.Warning($"File to upload doesn't exist", null, new { bucketName, filePath });
                return false;
            }

            // Only the upload is guarded here; an exception from reading the file propagates to
            // the caller.
            try
            {
                // overWrite is passed through as given, and CancellationToken.None means the
                // upload cannot be cancelled.
                await _s3StorageService.UploadObjectAsync(fileBytes, s3FilePath, bucketName, overWrite, CancellationToken.None);
                _logger.Info($"Successfully uploaded file to S3 bucket", new { bucketName, path = s3FilePath});
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"failed uploading file to S3 bucket", e,new { bucketName, path = s3FilePath});
                return false;
            }
        }
    }
}

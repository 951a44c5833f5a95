/*
 * Wraps one S3 client for listing, reading, existence checks, uploads, copies, deletes and
 * presigned links, each addressed by bucket name and object key. Most methods turn SDK and other
 * errors into S3StorageServiceException with an error category. A missing object instead becomes
 * an empty Maybe or false, and DeleteFileAsync logs and returns false rather than throwing.
 * Uploads and copies call ExistAsync first, and with overwrite set they call DeleteFileAsync
 * before writing, so an existing object is kept unless overwrite is true.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

public sealed class S3StorageService : IS3StorageService
{
    private readonly IAmazonS3 _amazonS3Client;
    private readonly IExtendedLogger _logger;

    public S3StorageService(IClientFactory<IAmazonS3> clientFactory, IExtendedLogger logger)
    {
        _logger = logger;
        // The client is created once per service and reused by every call. A factory failure
        // propagates out of the constructor.
        _amazonS3Client = clientFactory.CreateClient();
    }

    /// <summary>
    /// Returns every key under the prefix, files included, by paging through ListObjectsV2.
    /// listObjectsMaxKeys sets only the page size, not a total limit.
    /// </summary>
    public async Task<IReadOnlyCollection<string>> GetDirectoriesListAsync(
        string relativePath,
        string bucketName,
        int listObjectsMaxKeys,
        CancellationToken cancellationToken = default)
    {
        var bucketFiles = new List<string>();

        try
        {
            var request = new ListObjectsV2Request
            {
                BucketName = bucketName,
                Prefix = relativePath,
                MaxKeys = listObjectsMaxKeys
            };

            ListObjectsV2Response response;
            do
            {
                // Each page adds its keys and passes NextContinuationToken to the next request.
                // With 2,500 matching keys and a page size of 1,000, three requests run and only
                // the last one is not truncated.
                response = await _amazonS3Client.ListObjectsV2Async(request, cancellationToken);
                response.S3Objects.ForEach(s => bucketFiles.Add(s.Key));

                // If response is truncated, set the marker to get the next 
                // set of keys.
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);
        }
        catch (AmazonS3Exception exception)
        {
            throw new S3StorageServiceException(S3StorageServiceError.AmazonS3Error, "An error occurred while performing the GetDirectoriesListAsync.", exception);
        }
        catch (Exception exception)
        {
            // Any other failure, including cancellation through the token, is reported as
            // Unspecified.
            throw new S3StorageServiceException(S3StorageServiceError.Unspecified, "An error occurred while performing the GetDirectoriesListAsync.", exception);
        }

        // Remove the root folder
        bucketFiles.Remove(relativePath + "/");

        // The removal only matches when relativePath has no trailing slash: for prefix "docs" the
        // marker key "docs/" is dropped, while for "docs/" the lookup is "docs//" and nothing is
        // removed.
        return bucketFiles;
    }

    /// <summary>
    /// A missing object yields Maybe.None. The returned file owns the open S3 response, so the
    /// caller must dispose it.
    /// </summary>
    public async Task<Maybe<IRemoteFile>> GetFileAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // If this check throws, the last catch wraps its exception as Unspecified.
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);
            _logger.Debug($"Trying to get file, path: {relativePath}");

            var objectRequest = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = relativePath
            };

            var s3Response = await _amazonS3Client.GetObjectAsync(objectRequest, cancellationToken);
            return Maybe<IRemoteFile>.Set(new S3StorageFile(s3Response));
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return Maybe<IRemoteFile>.None;
        }
        catch (AmazonS3Exception exception)
        {
            throw new S3StorageServiceException(S3StorageServiceError.GetObjectError, "An error occurred while performing the GetFileAsync.", exception);
        }
        catch (Exception exception)
        {
            throw new S3StorageServiceException(S3StorageServiceError.Unspecified, "An error occurred while performing the GetFileAsync.", exception);
        }
    }
    
    /// <summary>
    /// Uses a metadata request, so no object body is transferred. Only a NotFound answer gives
    /// false.
    /// </summary>
    public async Task<bool> ExistAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new GetObjectMetadataRequest
            {
                BucketName = bucketName,
                Key = relativePath,
            };

            await _amazonS3Client.GetObjectMetadataAsync(request, cancellationToken);
            
            return true;
        }
        catch (HttpRequestException e)
        {
            // Transport failures are logged at debug level before being wrapped. Every other error
            // except NotFound, including access denied, is wrapped as AmazonS3Error.
            _logger.Debug($"An error occurred while getting the [{nameof(relativePath)}={relativePath}]", e);
            
            throw new S3StorageServiceException(S3StorageServiceError.AmazonS3Error, "An error occurred while performing the ExistAsync.", e);
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        catch (Exception exception)
        {
            throw new S3StorageServiceException(S3StorageServiceError.AmazonS3Error, "An error occurred while performing the ExistAsync.", exception);
        }
    }

    /// <summary>
    /// Buffers the whole object into a new memory stream, so the result outlives the S3 response
    /// that the using block disposes. Large objects are therefore held entirely in memory.
    /// </summary>
    public async Task<Maybe<Stream>> GetFileStreamAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        var remoteFile = await GetFileAsync(relativePath, bucketName, cancellationToken);
        if (!remoteFile.HasValue)
        {
            return Maybe<Stream>.None;
        }

        using (remoteFile.Value)
        {
            Stream copied = await remoteFile.Value.Stream.CopyToNewMemoryStreamAsync(false);
            return Maybe<Stream>.Set(copied);
        }
    }

    public async Task UploadFileAsync(
        Stream content,
        string relativePath,
        string bucketName,
        bool overwrite = false,
        bool isPublic = false,
        CancellationToken cancellationToken = default)
    {
        // Public uploads get the public-read canned ACL; all others are private.
        var request = new TransferUtilityUploadRequest()
        {
            BucketName = bucketName,
            Key = relativePath,
            InputStream = content,
            CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private
        };

        await UploadAsync(request, bucketName, overwrite, cancellationToken);
    }

    public async Task UploadObjectAsync(
        string data,
        string relativePath,
        string bucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        // The text is stored as its UTF-8 bytes.
        await UploadObjectAsync(Encoding.UTF8.GetBytes(data), relativePath, bucketName, overwrite, cancellationToken);
    }
    
    public async Task UploadObjectAsync(
        byte[] data,
        string relativePath,
        string bucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNull(nameof(data), data);
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

        // Create a new ms for stream to prevent request body to be closed after end of this request. With new ms, request body still open after the end of this request
        using var ms = new MemoryStream(data);

        // isPublic is left at its default, so objects uploaded through either UploadObjectAsync
        // overload are private.
        await UploadFileAsync(ms, relativePath, bucketName, overwrite, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns false when the source is missing, or when the destination exists and overwrite is
    /// false. Otherwise S3 copies the object server-side, and the result is true only on an OK
    /// status.
    /// </summary>
    public async Task<bool> CopyFileAsync(
        string relativePath,
        string destRelativePath,
        string sourceBucketName,
        string destinationBucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (await ExistAsync(relativePath, sourceBucketName, cancellationToken))
            {
                // Check if destination exists
                if (await ExistAsync(destRelativePath, destinationBucketName, cancellationToken))
                {
                    if (!overwrite)
                    {
                        return false;
                    }

                    // DeleteFileAsync never throws, so a failed delete does not stop the copy
                    // request that follows.
                    await DeleteFileAsync(destRelativePath, destinationBucketName, cancellationToken);
                }

                // Use AWS copy
                var request = new CopyObjectRequest
                {
                    SourceBucket = sourceBucketName,
                    SourceKey = relativePath,
                    DestinationBucket = destinationBucketName,
                    DestinationKey = destRelativePath
                };

                var response = await _amazonS3Client.CopyObjectAsync(request, cancellationToken);

                return response.HttpStatusCode == HttpStatusCode.OK;
            }
        }
        catch (Exception exception)
        {
            // Every error here is wrapped again as Unspecified, including storage exceptions
            // already raised by ExistAsync.
            throw new S3StorageServiceException(S3StorageServiceError.Unspecified, "An error occurred while performing the CopyFileAsync.", exception);
        }

        return false;
    }

    /// <summary>
    /// Reports success only for a 204 No Content answer. Any exception is logged as a warning with
    /// the path and bucket and turned into false, so callers never get an error from this method.
    /// </summary>
    public async Task<bool> DeleteFileAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new DeleteObjectRequest
            {
                BucketName = bucketName,
                Key = relativePath
            };

            var response = await _amazonS3Client.DeleteObjectAsync(request, cancellationToken);
            return response.HttpStatusCode == HttpStatusCode.NoContent;
        }
        catch (Exception exception)
        {
            _logger.Warning("An error occured while performing the DeleteFileAsync.", exception, new { relativePath, bucketName });
            return false;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. fileUrl may be a full http or https URL or
    /// a bare key, and validityPeriod is in minutes. Upload links use PUT; every other link type
    /// uses GET.
    /// </summary>
    public Task<string> GenerateFileLinkAsync(
        string fileUrl,
        string bucketName,
        int validityPeriod,
        LinkType linkType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            Ensure.NotNullOrEmpty(nameof(fileUrl), fileUrl);

            var relativePath = ExtractRelativePathFromLink(fileUrl);
            // For example, a validityPeriod of 15 makes the link expire 15 minutes after the local
            // current time.
            var duration = TimeSpan.FromMinutes(validityPeriod);

            var result = _amazonS3Client.GetPreSignedURL(new GetPreSignedUrlRequest
            {
                BucketName = bucketName,
                Key = relativePath,
                Verb = linkType == LinkType.Upload ? HttpVerb.PUT : HttpVerb.GET,
                Expires = DateTime.Now.Add(duration)
            });

            return Task.FromResult(result);
        }
        catch (Exception exception)
        {
            throw new S3StorageServiceException(S3StorageServiceError.GenerateLinkError, "An error occurred while performing the GenerateFileLinkAsync.", exception);
        }
    }

    /// <summary>
    /// Builds a cache key from host and path plus at most one suffix, chosen in this order: a SHA-1
    /// of the query, else the fragment, else a SHA-1 of the key itself when the path ends in '/'.
    /// </summary>
    public string GenerateCachePathFromUri(Uri url)
    {
        Ensure.NotNull(nameof(url), url);

        const char separator = '/';
        var fileName = url.Host + url.AbsolutePath;

        // Query parameters can change results, include them too with a sha1 hash
        if (!url.Query.IsNullOrWhitespace())
        {
            fileName = fileName.JoinWithSeparator(url.GetQuerySha1(), separator);
        }
        else if (!url.Fragment.IsNullOrWhitespace())
        {
            // Uri.Fragment keeps its leading '#', so that character ends up in the key.
            fileName = fileName.JoinWithSeparator(url.Fragment, separator);
        }
        else if (fileName.EndsWith(separator))
        {
            // If there is no file name e.g https://pl.wikipedia.org/wiki/Wikipedia%3AJak_redagowa%C4%87_strony_dyskusji/
            fileName += fileName.CalculateSha1();
        }

        return fileName;
    }

    #region Private Methods

    // https://bucket.s3.region.amazonaws.com/test.txt => test.txt
    private static string ExtractRelativePathFromLink(string fileUrl)
    {
        // The prefix test on "http" also accepts https URLs. Anything else is taken to be a key
        // already.
        if (!fileUrl.StartsWith(Uri.UriSchemeHttp))
        {
            return fileUrl;
        }

        var uri = new Uri(fileUrl);
        // The path comes back without its leading slash and with percent-escapes decoded, so
        // a%20b.txt becomes the key "a b.txt".
        return uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
    }

    /// <summary>
    /// Shared by the upload methods: it checks the key, deletes the existing object first when
    /// overwrite is set, then sends the request through TransferUtility. Every failure is wrapped
    /// as UploadObjectError.
    /// </summary>
    private async Task UploadAsync(
        TransferUtilityUploadRequest request,
        string bucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var exist = await ExistAsync(request.Key, bucketName, cancellationToken);

            if (exist)
            {
                if (!overwrite)
                {
                    return;
                }

                await DeleteFileAsync(request.Key, bucketName, cancellationToken);
            }

            var utility = new TransferUtility(_amazonS3Client);
            await utility.UploadAsync(request, cancellationToken);
        }
        catch (Exception exception)
        {
            throw new S3StorageServiceException(S3StorageServiceError.UploadObjectError, "An error occurred while performing the UploadAsync.", exception);
        }
    }

    #endregion
}

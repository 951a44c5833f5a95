using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Peldera.AwsInfra.Utils.Extensions;
using Peldera.FileHashing.Extensions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

/// <summary>
///     A wrapper for s3 client with error handling capabilities.
/// </summary>
public sealed class S3StorageService : IS3StorageService
{
    public S3StorageService(IClientFactory<IAmazonS3> clientFactory, IExtendedLogger logger)
    {
        _logger = logger;
        _amazonS3Client = clientFactory.CreateClient();
    }

    /// <summary>
    ///     Retrieve all directories from s3 based on relative path.
    /// </summary>
    /// <param name="relativePath">The object path to retrieve from s3.</param>
    /// <param name="bucketName">The object bucket name</param>
    /// <param name="listObjectsMaxKeys">The maximum number of keys to be returned in bulk.</param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    /// <returns>
    ///     An <see cref="IReadOnlyCollection{String}" /> representing the path list of all objects directories from the
    ///     specified <param name="relativePath">relativePath</param>.
    /// </returns>
    /// <exception cref="S3StorageServiceException">
    ///     1. error code <see cref="S3StorageServiceError.AmazonS3Error" /> - represent
    ///     an error that occur while calling s3.
    ///     <br />
    ///     2. error code <see cref="S3StorageServiceError.Unspecified" /> - represent an error that occur while
    ///     calling s3.
    /// </exception>
    public async Task<IReadOnlyCollection<string>> GetDirectoriesListAsync(
        string relativePath,
        string bucketName,
        int listObjectsMaxKeys,
        CancellationToken cancellationToken = default)
    {
        // Collects keys across every page, so memory grows with the number of objects under the
        // prefix.
        var bucketFiles = new List<string>();
        try
        {
            var request = new ListObjectsV2Request
            {
                BucketName = bucketName, Prefix = relativePath, MaxKeys = listObjectsMaxKeys,
            };

            ListObjectsV2Response response;

            do
            {
                // Each call returns at most listObjectsMaxKeys keys; the continuation token
                // fetches the next page until IsTruncated is false.
                response = await _amazonS3Client.ListObjectsV2Async(request, cancellationToken);

                response.S3Objects.ForEach(r => { bucketFiles.Add(r.Key); });

                request.ContinuationToken = response.NextContinuationToken;
            }
            while (response.IsTruncated);
        }
        catch (AmazonS3Exception amazonException)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.AmazonS3Error,
                "An error occurred while performing the GetDirectoriesListAsync.",
                amazonException);
        }
        catch (Exception ex)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.Unspecified,
                "An error occurred while performing the GetDirectoriesListAsync.",
                ex);
        }

        // Drops the folder marker key for the prefix itself. For example, prefix "a/b" removes
        // "a/b/" but leaves "a/b/c". A prefix that already ends in "/" removes nothing.
        bucketFiles.Remove(relativePath + "/");
        return bucketFiles;
    }

    /// <summary>
    ///     Retrieve the request object from s3.
    /// </summary>
    /// <param name="relativePath">The requested object path.</param>
    /// <param name="bucketName">The requested object bucket name.</param>
    /// <param name="cancellationToken">The cancellationToken from the api.</param>
    /// <returns>
    ///     An instance of <see cref="Maybe{IRemoteFile}" /> representing the returned object from s3. If the requested
    ///     file was not found the response will be <see cref="Maybe{IRemoteFile}.None" />.
    /// </returns>
    /// <exception cref="S3StorageServiceException">
    ///     1. error code <see cref="S3StorageServiceError.GetObjectError" /> - represent an error that occur while calling s3.
    ///     <br />
    ///     2. error code <see cref="S3StorageServiceError.Unspecified" /> - represent an error that occur while calling s3.
    /// </exception>
    public async Task<Maybe<IRemoteFile>> GetFileAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Inside the try, so a blank path surfaces as S3StorageServiceException with
            // Unspecified, not as the raw argument error.
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

            _logger.Debug("Trying to get file, path: " + relativePath);

            var s3GetFileOperation = new GetObjectRequest() { BucketName = bucketName, Key = relativePath };

            var stream = await _amazonS3Client.GetObjectAsync(
                             s3GetFileOperation,
                             cancellationToken);

            // The caller owns the returned file and must dispose it to release the connection.
            return Maybe<IRemoteFile>.Set(new S3StorageFile(stream));
        }
        // should not throw exception when file not found, in this scenario we will return the Maybe<IRemoteFile>.None result
        catch (AmazonS3Exception amazonS3Exception) when (amazonS3Exception.StatusCode == HttpStatusCode.NotFound)
        {
            // A missing key gives None; every other S3 status becomes GetObjectError.
            return Maybe<IRemoteFile>.None;
        }
        catch (AmazonS3Exception amazonS3Exception)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.GetObjectError,
                "An error occurred while performing the GetFileAsync.",
                amazonS3Exception);
        }
        catch (Exception ex)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.Unspecified,
                "An error occurred while performing the GetFileAsync.",
                ex);
        }
    }

    /// <summary>
    ///     Determines if the requested object exists.
    /// </summary>
    /// <param name="relativePath">The path of the object we're looking for.</param>
    /// <param name="bucketName">The object bucket name</param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    /// <returns>
    ///     True if the object exist - false otherwise.
    /// </returns>
    /// <exception cref="S3StorageServiceException">
    ///     error code <see cref="S3StorageServiceError.AmazonS3Error" /> - represent
    ///     an error that occur while calling s3.
    /// </exception>
    public async Task<bool> ExistAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var metaDataRequest = new GetObjectMetadataRequest()
            {
                BucketName = bucketName,
                Key = relativePath,
            };
            // A metadata request checks the key without downloading the body.
            await _amazonS3Client.GetObjectMetadataAsync(metaDataRequest, cancellationToken);
            return true;
        } // do not throw exception when the http call fails, since it must work in any scenario.
        catch (HttpRequestException exception)
        {
            _logger.Debug($"An error occurred while getting the [{nameof(relativePath)}={relativePath}]", exception);
            return false;
        }
        // should not throw exception when file not found, in this scenario we will return false result
        catch (AmazonS3Exception amazonS3Exception) when (amazonS3Exception.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        catch (Exception ex)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.AmazonS3Error,
                "An error occurred while performing the ExistAsync.",
                ex);
        }
    }

    /// <summary>
    ///     Retrieve the file stream from s3.
    /// </summary>
    /// <param name="relativePath">The path of the file we're looking for.</param>
    /// <param name="bucketName">The requested object bucket name.</param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    /// <returns>
    ///     An instance of <see cref="Maybe{Stream}" /> holding a copy of the file content. If the requested
    ///     file was not found the response will be <see cref="Maybe{Stream}.None" />.
    /// </returns>
    public async Task<Maybe<Stream>> GetFileStreamAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        // Validated before GetFileAsync so a blank path throws the argument error directly, not
        // the wrapped one.
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);
        var file = await GetFileAsync(relativePath, bucketName, cancellationToken);
        if (!file.HasValue)
        {
            return Maybe<Stream>.None;
        }

        // The S3 response is disposed here, so the whole body is copied into memory first; the
        // returned stream is independent of it.
        using (file.Value)
        {
            return Maybe<Stream>.Set(await file.Value.Stream.CopyToNewMemoryStreamAsync());
        }
    }

    /// <summary>
    ///     Uploads the specified content stream to AWS S3
    /// </summary>
    /// <param name="content">A System.IO.Stream object that holds the data to upload. </param>
    /// <param name="relativePath">The path of the file we're looking for.</param>
    /// <param name="overwrite">
    ///     In case it set to true and the file exist, the file will be
    ///     replaced.
    /// </param>
    /// <param name="bucketName">The object bucket name</param>
    /// <param name="isPublic">
    ///     In case it set to true, the file will be accessed by
    ///     everyone.
    /// </param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    public async Task UploadFileAsync(
        Stream content,
        string relativePath,
        string bucketName,
        bool overwrite = false,
        bool isPublic = false,
        CancellationToken cancellationToken = default)
    {
        // With overwrite false and an existing key, nothing is uploaded and no error is raised.
        await UploadAsync(new TransferUtilityUploadRequest()
        {
            BucketName = bucketName,
            Key = relativePath,
            InputStream = content,
            CannedACL = isPublic ? S3CannedACL.PublicRead : S3CannedACL.Private,
        }, bucketName, overwrite, cancellationToken);
    }

    /// <summary>
    ///     Uploads the specified content stream to AWS S3
    /// </summary>
    /// <param name="data">The data to upload to s3.</param>
    /// <param name="relativePath">The path of the file we're looking for.</param>
    /// <param name="overwrite">
    ///     In case it set to true and the file exist, the file will be
    ///     replaced.
    /// </param>
    /// <param name="bucketName">The object bucket name</param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    public async Task UploadObjectAsync(
        string data,
        string relativePath,
        string bucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        // Encodes as UTF-8 without a byte order mark.
        await UploadObjectAsync(Encoding.UTF8.GetBytes(data), relativePath, bucketName, overwrite, cancellationToken);
    }

    /// <summary>
    ///     Uploads the specified content stream to AWS S3
    /// </summary>
    /// <param name="data">The data to upload to s3.</param>
    /// <param name="relativePath">The path of the file we're looking for.</param>
    /// <param name="overwrite">
    ///     In case it set to true and the file exist, the file will be
    ///     replaced.
    /// </param>
    /// <param name="bucketName">The object bucket name</param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    public async Task UploadObjectAsync(
        byte[] data,
        string relativePath,
        string bucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        Ensure.NotNull(nameof(data), data);
        Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);
        using var memoryStream = new MemoryStream(data);
        // Always uploaded as private.
        await UploadFileAsync(memoryStream, relativePath, bucketName, overwrite, false, cancellationToken);
    }

    /// <summary>
    ///     Execute the copy object and return if the operation success.
    /// </summary>
    /// <param name="relativePath">The path of the file we're looking for.</param>
    /// <param name="destRelativePath">the path to copy to.</param>
    /// <param name="sourceBucketName"> The source object bucket name.</param>
    /// <param name="destinationBucketName">  The destination object bucket name.</param>
    /// <param name="overwrite">
    ///     In case it set to true and the file exist, the file will be
    ///     replaced.
    /// </param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>.
    /// <returns>
    ///     True if the operation succeed - false otherwise.
    /// </returns>
    /// <exception cref="S3StorageServiceException">
    ///     1. error code <see cref="S3StorageServiceError.Unspecified" /> - represent an error that occur while
    ///     handling s3 file stream.
    /// </exception>
    public async Task<bool> CopyFileAsync(
        string relativePath,
        string destRelativePath,
        string sourceBucketName,
        string destinationBucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        // The existence checks and the copy are separate calls, so another writer can change
        // either object in between.
        try
        {
            // first we have to check if the source file exists.
            var getResult = await ExistAsync(relativePath, sourceBucketName, cancellationToken);

            // A missing source, or a network error while checking it, returns false without
            // throwing.
            if (getResult == false)
            {
                return false;
            }

            var destination = await ExistAsync(destRelativePath, destinationBucketName, cancellationToken);
            if (destination)
            {
                if (overwrite == false)
                {
                    return false;
                }

                // The delete result is ignored; if it fails, the copy below still runs and
                // overwrites the destination.
                await DeleteFileAsync(destRelativePath, destinationBucketName, cancellationToken);
            }

            var copyObjectRequest = new CopyObjectRequest()
            {
                SourceBucket = sourceBucketName,
                SourceKey = relativePath,
                DestinationBucket = destinationBucketName,
                DestinationKey = destRelativePath,
            };

            var response = await _amazonS3Client.CopyObjectAsync(copyObjectRequest, cancellationToken);
            // Any status other than 200 gives false instead of an exception.
            return response.HttpStatusCode == HttpStatusCode.OK;
        }
        catch (Exception ex)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.Unspecified,
                "An error occurred while performing the CopyFileAsync.",
                ex);
        }
    }

    /// <summary>
    ///     Delete the requested object from s3
    /// </summary>
    /// <param name="relativePath">The path of the file we're looking for.</param>
    /// <param name="bucketName">The requested object bucket name.</param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    /// <returns>
    ///     True if the object was deleted - false otherwise. Errors are logged as a warning and yield false.
    /// </returns>
    public async Task<bool> DeleteFileAsync(
        string relativePath,
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var deleteObjectOperationRequest = new DeleteObjectRequest()
            {
                BucketName = bucketName,
                Key = relativePath,
            };
            var response = await _amazonS3Client.DeleteObjectAsync(deleteObjectOperationRequest, cancellationToken);
            // S3 answers a successful delete with 204; deleting a key that does not exist also
            // returns 204, so true does not prove the object existed.
            return response.HttpStatusCode == HttpStatusCode.NoContent;
        }
        catch (Exception exception)
        {
            // Errors, including cancellation, are logged and swallowed, so callers only see false.
            _logger.Warning(
                "An error occured while performing the DeleteFileAsync.",
                exception,
                new { relativePath, bucketName });
            return false;
        }
    }

    /// <summary>
    ///     Generate a temporary link to get or add a file to s3.
    /// </summary>
    /// <param name="fileUrl">The file url to use to generate the temporary link.</param>
    /// <param name="bucketName">The object bucket name.</param>
    /// <param name="validityPeriod">the url validity period in minutes.</param>
    /// <param name="linkType">The temporary link type, for upload or download.</param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    /// <returns>
    ///     A <see cref="string" /> representing the temporary link to get or add a file to s3.
    /// </returns>
    /// <exception cref="S3StorageServiceException">
    ///     error code <see cref="S3StorageServiceError.GenerateLinkError" /> - represent an error that occur while
    ///     generating the link.
    /// </exception>
    public Task<string> GenerateFileLinkAsync(
        string fileUrl,
        string bucketName,
        int validityPeriod,
        LinkType linkType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Inside the try, so an empty URL comes out as GenerateLinkError.
            Ensure.NotNullOrEmpty(nameof(fileUrl), fileUrl);

            string relativePath = ExtractRelativePathFromLink(fileUrl);

            // Minutes, for example 15 gives a link valid for a quarter of an hour from now.
            var linkExpiration = TimeSpan.FromMinutes(validityPeriod);

            var preSignedUrlRequest = new GetPreSignedUrlRequest()
            {
                BucketName = bucketName,
                Key = relativePath,
                Verb = linkType == LinkType.Upload ? HttpVerb.PUT : HttpVerb.GET,
                Expires = DateTime.Now.Add(linkExpiration),
            };

            // The signing is synchronous; the Task only fits the async interface, and the
            // cancellation token is not used.
            return Task.FromResult(_amazonS3Client.GetPreSignedURL(preSignedUrlRequest));
        }
        catch (Exception ex)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.GenerateLinkError,
                "An error occurred while performing the GenerateFileLinkAsync.",
                ex);
        }
    }

    /// <summary>
    /// Triggers the asynchronous upload operation.
    /// </summary>
    /// <param name="request">The asynchronous upload request.</param>
    /// <param name="bucketName">The object bucket name.</param>
    /// <param name="overwrite">
    ///     In case it set to true and the file exist, the file will be
    ///     replaced.
    /// </param>
    /// <param name="cancellationToken">The cancellationToken from the api. </param>
    /// <exception cref="S3StorageServiceException">
    ///     1. error code <see cref="S3StorageServiceError.UploadObjectError" /> - represent
    ///     an error that occur while calling s3.
    /// </exception>
    private async Task UploadAsync(
        TransferUtilityUploadRequest request,
        string bucketName,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // With overwrite false, an existing key makes the upload a silent no-op.
            var exist = await ExistAsync(request.Key, bucketName, cancellationToken);
            if (exist)
            {
                if (overwrite == false)
                {
                    return;
                }

                // Deleted first, so if the upload then fails, the old object is already gone.
                await DeleteFileAsync(request.Key, bucketName, cancellationToken);
            }

            // TransferUtility splits large streams into multipart uploads by itself.
            var fileTransferUtility = new TransferUtility(_amazonS3Client);
            await fileTransferUtility.UploadAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new S3StorageServiceException(
                S3StorageServiceError.UploadObjectError,
                "An error occurred while performing the UploadAsync.",
                ex);
        }
    }

    private static string ExtractRelativePathFromLink(string fileUrl)
    {
        // The check is on "http", so "https" URLs match too; anything else is taken as a key as it
        // stands.
        if (!fileUrl.StartsWith(Uri.UriSchemeHttp))
        {
            return fileUrl;
        }

        var uri = new Uri(fileUrl);
        return uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
    }

    /// <summary>
    ///     Creates directory struct from url.
    /// </summary>
    /// <param name="url">The url to build the struct from.</param>
    /// <returns>
    ///     The url derived relative path
    /// </returns>
    public string GenerateCachePathFromUri(Uri url)
    {
        Ensure.NotNull(nameof(url), url);

        const char slash = '/';
        // Host plus path, for example "example.com/a/b".
        string uriCachedLocation = url.Host + url.AbsolutePath;
        if (!url.Query.IsNullOrWhitespace())
        {
            // The query string is hashed so that arbitrary query characters never reach the key.
            uriCachedLocation = uriCachedLocation.JoinWithSeparator(url.GetQuerySha1(), slash);
        }
        else if (!url.Fragment.IsNullOrWhitespace())
        {
            // Only used when there is no query; the fragment keeps its "#".
            uriCachedLocation = uriCachedLocation.JoinWithSeparator(url.Fragment, slash);
        }
        else if (uriCachedLocation.EndsWith(slash))
        {
            // A path ending in "/" gets a hash of itself appended with no separator, so it never
            // ends in a directory marker.
            uriCachedLocation += uriCachedLocation.CalculateSha1();
        }

        return uriCachedLocation;
    }

    private readonly IAmazonS3 _amazonS3Client;
    private readonly IExtendedLogger _logger;
}

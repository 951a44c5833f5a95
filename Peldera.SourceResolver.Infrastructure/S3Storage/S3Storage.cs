/*
 * Defines contracts for object storage and its settings. IS3StorageService addresses every object
 * by bucket name plus relative path and offers async listing, reading, existence checks, uploads,
 * copies, deletes and link generation. Reads that may find nothing return Maybe. IClientFactory
 * abstracts client creation, ILocalStorageServiceConfiguration supplies credentials, region and
 * server URL, and S3StorageServiceError names the failing operation category.
 */
using Autofac;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Peldera.SourceResolver.Infrastructure.CommandLine;
using Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;
using Peldera.Infra;
using Peldera.Logging.Abstractions;
using RestSharp;

namespace Peldera.SourceResolver.Infrastructure.S3Storage
{
    /// <summary>
    /// Chooses whether GenerateFileLinkAsync produces a link for downloading or for uploading.
    /// </summary>
    public enum LinkType
    {
        Download,
        Upload,
    }

    public interface IClientFactory<TClient>
    {
        TClient CreateClient();
    }

    public interface IS3StorageService
    {
        Task<IReadOnlyCollection<string>> GetDirectoriesListAsync(string relativePath, string bucketName, int listObjectsMaxKeys, CancellationToken cancellationToken = default);
        /// <summary>
        /// Wrapping the result in Maybe lets callers tell a missing file from a found one without
        /// null checks.
        /// </summary>
        Task<Maybe<IRemoteFile>> GetFileAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);
        Task<bool> ExistAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);
        Task<Maybe<Stream>> GetFileStreamAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);
        /// <summary>
        /// Omitting overwrite and isPublic passes false for both.
        /// </summary>
        Task UploadFileAsync(Stream content, string relativePath, string bucketName, bool overwrite = false, bool isPublic = false, CancellationToken cancellationToken = default);
        Task UploadObjectAsync(string data, string relativePath, string bucketName, bool overwrite = false, CancellationToken cancellationToken = default);
        /// <summary>
        /// Same upload as the string overload, but takes the payload as raw bytes.
        /// </summary>
        Task UploadObjectAsync(byte[] data, string relativePath, string bucketName, bool overwrite = false, CancellationToken cancellationToken = default);
        Task<bool> CopyFileAsync(string relativePath, string destRelativePath, string sourceBucketName, string destinationBucketName, bool overwrite = false, CancellationToken cancellationToken = default);
        Task<bool> DeleteFileAsync(string relativePath, string bucketName, CancellationToken cancellationToken = default);
        Task<string> GenerateFileLinkAsync(string fileUrl, string bucketName, int validityPeriod, LinkType linkType, CancellationToken cancellationToken = default);
        /// <summary>
        /// The only synchronous member; it takes no bucket, so its path depends on the Uri alone.
        /// </summary>
        string GenerateCachePathFromUri(Uri url);
    }

    /// <summary>
    /// Every key defaults to an empty string with defaults allowed, so configuration may leave any
    /// of them out.
    /// </summary>
    public interface ILocalStorageServiceConfiguration
    {
        [ConfigurationOptions(DefaultValue = "", AllowDefault = true)]
        string LocalAccessKey { get; }

        [ConfigurationOptions(DefaultValue = "", AllowDefault = true)]
        string LocalSecretKey { get; }

        [ConfigurationOptions(DefaultValue = "", AllowDefault = true)]
        string LocalRegion { get; }

        [ConfigurationOptions(DefaultValue = "", AllowDefault = true)]
        string LocalServerUrl { get; set; }
    }
}

namespace Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions
{
    /// <summary>
    /// Unspecified is first, so an unset error value reads as Unspecified.
    /// </summary>
    public enum S3StorageServiceError
    {
        Unspecified,
        AmazonS3Error,
        CreateS3ClientError,
        GetObjectError,
        UploadObjectError,
        GenerateLinkError,
        DeleteObjectError,
        BucketError
    }
}

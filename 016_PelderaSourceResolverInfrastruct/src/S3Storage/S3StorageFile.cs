/*
 * Exposes an S3 GetObjectResponse as a remote file: the response stream is the content and the
 * object key is the relative path. Dispose passes through to the response, with a null check.
 */
using System.IO;
using Amazon.S3.Model;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

/// <summary>
///     An AWS specific implementation of <see cref="IRemoteFile" />.
/// </summary>
public sealed class S3StorageFile : IRemoteFile
{
    public S3StorageFile(GetObjectResponse s3Response)
    {
        _s3Response = s3Response;
    }

    public Stream Stream
    {
        get { return _s3Response.ResponseStream; }
    }

    public string RelativeFilePath
    {
        get { return _s3Response.Key; }
    }

    public void Dispose()
    {
        _s3Response?.Dispose();
    }

    private readonly GetObjectResponse _s3Response;
}

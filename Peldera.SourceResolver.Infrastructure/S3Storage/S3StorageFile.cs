/*
 * Exposes an S3 GetObject response as an IRemoteFile. Stream is the live response stream, so it
 * has to be read before Dispose releases the response.
 */
using System.IO;
using Amazon.S3.Model;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.S3Storage
{
    public sealed class S3StorageFile : IRemoteFile
    {
        private readonly GetObjectResponse _s3Response;

        public S3StorageFile(GetObjectResponse s3Response)
        {
            _s3Response = s3Response;
        }

        public Stream Stream => _s3Response.ResponseStream;

        public string RelativeFilePath => _s3Response.Key;

        public void Dispose() => _s3Response?.Dispose();
    }
}

// Stand-in for Peldera.AwsInfra, the maker's client library for S3 and MinIO object storage (not served, and
// no storage service is in reach). Only what Peldera.SourceResolver's SourceResolverRegistrar.RegisterCommandOutput
// names: the two settings interfaces it reads from environment variables, and the storage clients and URL
// generators it registers. Nothing in this build calls the clients, so they have no members.
using Peldera.Infra;

namespace Peldera.AwsInfra
{
    public interface IMinioStorageConfiguration
    {
        [ConfigurationOptions(AllowDefault = true)]
        string LocalRegion { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string LocalAccessKey { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string LocalSecretKey { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string LocalServerUrl { get; }

        [ConfigurationOptions(AllowDefault = true)]
        string BucketName { get; }
    }

    public interface IRemoteStorageServiceClientConfiguration
    {
        [ConfigurationOptions(AllowDefault = true)]
        string BucketName { get; }
    }

    public interface IStorageServiceClient
    {
    }

    public interface IPresignedUrlGenerator
    {
    }

    public sealed class MinioClient : IStorageServiceClient
    {
    }

    public sealed class S3Client : IStorageServiceClient
    {
    }

    public sealed class MinioPresignedUrlGenerator : IPresignedUrlGenerator
    {
    }

    public sealed class S3PreSignedUrlGenerator : IPresignedUrlGenerator
    {
    }
}

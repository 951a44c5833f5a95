/*
 * Configures the Autofac container for the resolver. It registers every interface implementation
 * in its own assembly, adds the command execution, infrastructure, folder analysis and storage
 * modules plus one module per package manager, and binds several configuration interfaces. Command
 * output storage is decided once, while the module loads, from environment variables: it is off,
 * backed by the Minio settings, or backed by the remote bucket settings. In both backed cases the
 * command executor and the image resolver log handler get decorators. If storage is enabled but
 * neither configuration is filled in, it throws and the container build fails.
 */
using Autofac;
using Peldera.AwsInfra;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Loggers;
using Peldera.Logging.Apm.Metrics.Extensions;
using Peldera.Logging.Metrics.Configuration;
using Peldera.SourceResolver.Bower;
using Peldera.SourceResolver.CocoaPods;
using Peldera.SourceResolver.Composer;
using Peldera.SourceResolver.Carthage;
using Peldera.SourceResolver.CommandExecution.Decorators;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.Docker;
using Peldera.SourceResolver.Docker.AuthorizationToken.DockerHub;
using Peldera.SourceResolver.Docker.Cache;
using Peldera.SourceResolver.Docker.ImageResolver.LogHandler;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.Gradle;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.S3Storage;
using Peldera.SourceResolver.Carthage.Cache;
using Peldera.SourceResolver.Ivy;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Maven;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.Nuget;
using Peldera.SourceResolver.GoModules;
using Peldera.SourceResolver.Pip;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.Poetry;
using Peldera.SourceResolver.RubyGems;
using Peldera.SourceResolver.Sbt;
using Peldera.SourceResolver.SwiftPm;
using Peldera.SourceResolver.Yarn;

namespace Peldera.SourceResolver;

public sealed class SourceResolverRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every resolve of CancellationToken gets a fresh default token, which can never be
        // cancelled, so components that take a token can be built without a caller supplying one.
        builder.Register(_ => new CancellationToken()).As<CancellationToken>();
        // Registers each type in the assembly holding AssemblyAnchor under all of its interfaces,
        // with a new instance per resolve; modules registered later can register the same
        // interfaces, and in Autofac the last registration becomes the default.
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly).AsImplementedInterfaces()
            .InstancePerDependency();
        builder.RegisterModule<LocalCommandExecutorRegistrar>();
        RegisterPackageManagers(builder);
        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<FolderAnalysisRegistrar>();
        // Environment variables are read here, while the container is being built, so changing
        // them afterwards has no effect on a container that is already built.
        RegisterCommandOutput(builder);
        builder.RegisterModule<S3StorageServiceRegistrar>();
        builder.RegisterConfiguration<IWriteToS3Configuration>();
        builder.RegisterConfiguration<IDockerHubConfiguration>();
        builder.RegisterConfiguration<IDockerCacheConfiguration>();
        builder.RegisterConfiguration<ICarthageCacheConfiguration>();
        builder.RegisterConfiguration<ISourceResolverConfiguration>();
    }

    /// <summary>
    /// Each package manager contributes its own registrar module, so supporting another manager
    /// means adding its module to this list.
    /// </summary>
    private static void RegisterPackageManagers(ContainerBuilder builder)
    {
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<NpmRegistrarModule>();
        builder.RegisterModule<PipRegistrarModule>();
        builder.RegisterModule<SbtRegistrarModule>();
        builder.RegisterModule<IvyRegistrarModule>();
        builder.RegisterModule<YarnRegistrarModule>();
        builder.RegisterModule<NugetRegistrarModule>();
        builder.RegisterModule<MavenRegistrarModule>();
        builder.RegisterModule<BowerRegistrarModule>();
        builder.RegisterModule<DockerRegistrarModule>();
        builder.RegisterModule<GradleRegistrarModule>();
        builder.RegisterModule<SwiftPmRegistrarModule>();
        builder.RegisterModule<CarthageRegistrarModule>();
        builder.RegisterModule<ComposerRegistrarModule>();
        builder.RegisterModule<CocoaPodsRegistrarModule>();
        builder.RegisterModule<GoModulesRegistrarModule>();
        builder.RegisterModule<RubyGemsRegistrarModule>();
        builder.RegisterModule<PoetryRegistrarModule>();
    }

    private static void RegisterCommandOutput(ContainerBuilder builder)
    {
        // Each configuration is loaded separately from environment variables through a new
        // ConfigurationProvider.
        var storageConfiguration = new ConfigurationProvider().LoadFromEnvironmentVariables<IStorageConfig>();

        // When storage is off, nothing below runs: no IStorageServiceClient,
        // IPresignedUrlGenerator or decorators are registered, and command executors stay
        // unwrapped.
        if (!storageConfiguration.EnableCommandOutputStorage)
        {
            return;
        }

        var minioConfig = new ConfigurationProvider().LoadFromEnvironmentVariables<IMinioStorageConfiguration>();
        var awsConfig = new ConfigurationProvider().LoadFromEnvironmentVariables<IRemoteStorageServiceClientConfiguration>();

        // Minio is checked first, so when both the Minio and the remote bucket settings are
        // complete, the Minio path wins and the remote settings are ignored.
        if(IsMinioConfigValid(minioConfig))
        {
            // The factory returns the already loaded config object, which is shared as a single
            // instance under every interface it implements.
            builder.Register(_ => minioConfig)
                .AsImplementedInterfaces()
                .SingleInstance();

            builder.RegisterType<MinioPresignedUrlGenerator>()
                .As<IPresignedUrlGenerator>();

            builder.RegisterType<MinioClient>()
                .As<IStorageServiceClient>()
                .InstancePerDependency();

            // WriteToS3 wraps ICommandExecutor and ImageResolverS3LogDecorator wraps
            // IImageResolverLogHandler; both storage paths register this same pair and differ only
            // in the client and the URL generator.
            builder.RegisterDecorator<WriteToS3, ICommandExecutor>();
            builder.RegisterDecorator<ImageResolverS3LogDecorator, IImageResolverLogHandler>();
            return;
        }
        
        if(IsAwsConfigValid(awsConfig))
        {
            // RegisterInstance shares this one loaded object, in the same way the Minio path
            // shares its single instance.
            builder.RegisterInstance(awsConfig)
                .AsImplementedInterfaces();

            builder.RegisterType<S3PreSignedUrlGenerator>()
                .As<IPresignedUrlGenerator>();

            builder.RegisterType<S3Client>()
                .As<IStorageServiceClient>()
                .InstancePerDependency();

            builder.RegisterDecorator<WriteToS3, ICommandExecutor>();
            builder.RegisterDecorator<ImageResolverS3LogDecorator, IImageResolverLogHandler>();
            return;
        }

        // Reached when output storage is enabled but neither configuration passes its check, so
        // building the container fails instead of running without a storage client.
        throw new InvalidOperationException("Invalid bucket configuration");
    }

    private static bool IsAwsConfigValid(IRemoteStorageServiceClientConfiguration awsConfig)
    {
        // For the remote configuration, only the bucket name is checked.
        return !awsConfig.BucketName.IsNullOrEmpty();
    }

    private static bool IsMinioConfigValid(IMinioStorageConfiguration minioStorageConfiguration)
    {
        // All five Minio values must pass the IsNullOrEmpty check; a single missing value, such as
        // an empty server URL, makes the whole Minio setup fall through to the remote check.
        return !minioStorageConfiguration.LocalRegion.IsNullOrEmpty() &&
               !minioStorageConfiguration.LocalAccessKey.IsNullOrEmpty() &&
               !minioStorageConfiguration.LocalSecretKey.IsNullOrEmpty() &&
               !minioStorageConfiguration.LocalServerUrl.IsNullOrEmpty() &&
               !minioStorageConfiguration.BucketName.IsNullOrEmpty();
    }
}

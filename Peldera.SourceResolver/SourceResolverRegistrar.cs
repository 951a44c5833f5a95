/*
 * An Autofac module that wires the source resolver. Types in the assembly of AssemblyAnchor are
 * registered under their interfaces, then the command executor, package manager, infrastructure,
 * folder analysis and S3 storage modules are added. Command output storage is configured from
 * environment variables while the container is being built: MinIO is chosen first, then AWS S3,
 * and if neither is valid the build fails. Two configuration interfaces are registered last.
 */
using Autofac;
using Peldera.AwsInfra;
using Peldera.Infra;
using Peldera.SourceResolver.Carthage;
using Peldera.SourceResolver.Carthage.Cache;
using Peldera.SourceResolver.CocoaPods;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.Composer;
using Peldera.SourceResolver.Cpan;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.GoModules;
using Peldera.SourceResolver.Gradle;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.S3Storage;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Ivy;
using Peldera.SourceResolver.Maven;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.Nuget;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.Pip;
using Peldera.SourceResolver.Pnpm;
using Peldera.SourceResolver.Poetry;
using Peldera.SourceResolver.RubyGems;
using Peldera.SourceResolver.Sbt;
using Peldera.SourceResolver.SwiftPm;
using Peldera.SourceResolver.Unity;
using Peldera.SourceResolver.Yarn;
using System;
using System.Threading;
using Peldera.SourceResolver.Bower;

namespace Peldera.SourceResolver;

public sealed class SourceResolverRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Registers CancellationToken.None so that components taking a token can be constructed.
        // Tokens resolved this way never signal cancellation.
        builder.Register(_ => CancellationToken.None).As<CancellationToken>();
        // Each interface of each scanned type gets a new instance on every resolve. Later
        // registrations for the same interface, such as those in the modules below, take
        // precedence under Autofac's default that the last registration wins.
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterModule<LocalCommandExecutorRegistrar>();

        RegisterPackageManagers(builder);

        builder.RegisterModule<InfrastructureRegistrar>();
        builder.RegisterModule<FolderAnalysisRegistrar>();
        RegisterCommandOutput(builder);

        builder.RegisterModule<S3StorageServiceRegistrar>();

        builder.RegisterConfiguration<ICarthageCacheConfiguration>();
        builder.RegisterConfiguration<ISourceResolverConfiguration>();
    }

    private static void RegisterPackageManagers(ContainerBuilder builder)
    {
        builder.RegisterModule<NpmRegistrarModule>();
        builder.RegisterModule<PipRegistrarModule>();
        builder.RegisterModule<SbtRegistrarModule>();
        builder.RegisterModule<IvyRegistrarModule>();
        builder.RegisterModule<YarnRegistrarModule>();
        builder.RegisterModule<NugetRegistrarModule>();
        builder.RegisterModule<MavenRegistrarModule>();
        builder.RegisterModule<BowerRegistrarModule>();
        builder.RegisterModule<GradleRegistrarModule>();
        builder.RegisterModule<SwiftPmRegistrarModule>();
        builder.RegisterModule<CarthageRegistrarModule>();
        builder.RegisterModule<ComposerRegistrarModule>();
        builder.RegisterModule<CocoaPodsRegistrarModule>();
        builder.RegisterModule<GoModulesRegistrarModule>();
        builder.RegisterModule<PackageManagersDomainRegistrar>();
        builder.RegisterModule<RubyGemsRegistrarModule>();
        builder.RegisterModule<PoetryRegistrarModule>();
        builder.RegisterModule<PnpmRegistrarModule>();
        builder.RegisterModule<UnityRegistrarModule>();
        builder.RegisterModule<CpanRegistrarModule>();
    }

    /// <summary>
    /// Reads the storage settings from environment variables once, when the module loads, not per
    /// scan. With output storage disabled, nothing is registered. Otherwise MinIO is used if all
    /// five of its settings are non-empty, else S3 if a bucket name is set; with neither, the
    /// InvalidOperationException aborts container building.
    /// </summary>
    private static void RegisterCommandOutput(ContainerBuilder builder)
    {
        var configurationProvider = new ConfigurationProvider();
        var storageConfig = configurationProvider.LoadFromEnvironmentVariables<IStorageConfig>();
        var enableCommandOutputStorage = storageConfig.EnableCommandOutputStorage;
        if (!enableCommandOutputStorage)
        {
            return;
        }

        // Both configurations are loaded up front, even though at most one of them gets
        // registered.
        var minioStorageConfiguration = configurationProvider.LoadFromEnvironmentVariables<IMinioStorageConfiguration>();
        var awsConfig = configurationProvider.LoadFromEnvironmentVariables<IRemoteStorageServiceClientConfiguration>();

        // A valid MinIO configuration takes precedence over AWS.
        if (IsMinioConfigValid(minioStorageConfiguration))
        {
            // The MinIO configuration object is shared as a single instance across all of its
            // interfaces.
            builder.Register(_ => minioStorageConfiguration).AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<MinioPresignedUrlGenerator>().As<IPresignedUrlGenerator>();
            builder.RegisterType<MinioClient>().As<IStorageServiceClient>().InstancePerDependency();
        }
        else if (IsAwsConfigValid(awsConfig))
        {
            // RegisterInstance likewise shares the one loaded AWS configuration object across its
            // interfaces.
            builder.RegisterInstance(awsConfig).AsImplementedInterfaces();
            builder.RegisterType<S3PreSignedUrlGenerator>().As<IPresignedUrlGenerator>();
            builder.RegisterType<S3Client>().As<IStorageServiceClient>().InstancePerDependency();
        }
        else
        {
            throw new InvalidOperationException("Invalid bucket configuration");
        }
    }

    /// <summary>
    /// Only the bucket name is checked; no other AWS setting affects this choice.
    /// </summary>
    private static bool IsAwsConfigValid(IRemoteStorageServiceClientConfiguration awsConfig)
    {
        return !awsConfig.BucketName.IsNullOrEmpty();
    }

    /// <summary>
    /// All five settings must be non-empty; a single empty value makes registration fall back to
    /// the AWS check.
    /// </summary>
    private static bool IsMinioConfigValid(IMinioStorageConfiguration minioStorageConfiguration)
    {
        return !minioStorageConfiguration.LocalRegion.IsNullOrEmpty()
               && !minioStorageConfiguration.LocalAccessKey.IsNullOrEmpty()
               && !minioStorageConfiguration.LocalSecretKey.IsNullOrEmpty()
               && !minioStorageConfiguration.LocalServerUrl.IsNullOrEmpty()
               && !minioStorageConfiguration.BucketName.IsNullOrEmpty();
    }
}

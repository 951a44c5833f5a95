/*
 * Registers the image resolver's services in an Autofac container. Domain and BusinessLogic types
 * are picked up by assembly scanning as singletons under every interface they implement. The
 * explicit registrations then add this project's types and override scanned ones for single
 * resolves, since Autofac hands out the last registration. Storage comes from a Microsoft
 * ServiceCollection that is copied into the container.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using DormeVia.Storage.Registration;
using ImageResolver.BusinessLogic;
using ImageResolver.BusinessLogic.AuthorizationToken.DockerHub;
using ImageResolver.BusinessLogic.Cache;
using ImageResolver.BusinessLogic.Os;
using ImageResolver.DockerCompose;
using ImageResolver.Domain.FileExtractors.DockerCompose;
using ImageResolver.Domain.FileExtractors.Dockerfile;
using ImageResolver.Domain.FileExtractors.FilesExtractor;
using ImageResolver.Domain.FileExtractors.Helm;
using ImageResolver.Domain.PackageNameExtractor;
using ImageResolver.Domain.PackageNameExtractor.Extractors;
using ImageResolver.Domain.Yaml;
using ImageResolver.Helm;
using ImageResolver.Helm.Contracts;
using ImageResolver.ResolutionResultFormatHandler;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.CommandLineExecution.Implementations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Enrichers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using AssemblyAnchor = ImageResolver.Domain.AssemblyAnchor;

namespace ImageResolver;

public static class ContainerBuilderExtensions
{
    public static ContainerBuilder RegisterImageResolver(this ContainerBuilder builder, bool shouldRegisterStorageService = true)
    {
        // Both BusinessLogic entries name the same type, so Distinct keeps that assembly from
        // being scanned twice. Package name mappers are left out of the scan so that
        // IEnumerable<IPackageInfoMapper> holds each mapper once, from the registrations further
        // down.
        builder.RegisterAssemblyTypes(new[] {
            typeof(AssemblyAnchor).Assembly,
            typeof(BusinessLogic.AssemblyAnchor).Assembly,
            typeof(ImageResolver.BusinessLogic.AssemblyAnchor).Assembly
        }.Distinct().ToArray()).Where(type => !typeof(IPackageInfoMapper).IsAssignableFrom(type)) // registered below, once
        .AsImplementedInterfaces().SingleInstance();

        builder.RegisterType<ExtendedLoggerContextEnricher>().As<IExtendedLoggerEnricher>().SingleInstance();

        builder.RegisterConfiguration<IDockerHubConfiguration>();
        builder.RegisterConfiguration<IDockerCacheConfiguration>();
        builder.RegisterConfiguration<IImageResolverInfrastructureConfiguration>();
        builder.RegisterConfiguration<IRegistryCredentialsConfiguration>();

        builder.AddStorage(shouldRegisterStorageService);

        builder.RegisterType<LocalCommandLineService>().As<ICommandLineService>().SingleInstance();
        // One instance is built here, at registration time, and serves every interface it
        // implements.
        builder.RegisterInstance(new DistributedCacheProviderDecorator()).AsImplementedInterfaces();

        builder.RegisterType<ImageSourceCodeResolver>().As<IImageSourceCodeResolver>().SingleInstance();
        builder.RegisterType<FilesExtractor>().As<IFilesExtractor>().SingleInstance();
        builder.RegisterType<ResolutionResultFormatHandler.ResolutionResultFormatHandler>().As<IResolutionResultFormatHandler>().SingleInstance();

        // There are two IYamlImageExtractor registrations, so a consumer of
        // IEnumerable<IYamlImageExtractor> gets both and can pick one by its Name, "helm" or
        // "docker-compose".
        builder.RegisterType<HelmYamlImageExtractor>().As<IYamlImageExtractor>().AsImplementedInterfaces();
        builder.RegisterType<DockerComposeImageExtractor>().As<IYamlImageExtractor>().AsImplementedInterfaces();
        builder.RegisterType<HelmFileExtractor>().As<IHelmFileExtractor>().AsImplementedInterfaces();
        builder.RegisterType<ImageNameFinder>().As<IImageNameFinder>().AsImplementedInterfaces();
        builder.RegisterType<ValuesFileFinder>().As<IValuesFileFinder>().AsImplementedInterfaces();

        builder.RegisterType<DockerComposeFileExtractor>().As<IDockerComposeFileExtractor>().AsImplementedInterfaces();
        builder.RegisterType<DockerFileExtractor>().As<IDockerFileExtractor>().AsImplementedInterfaces();
        builder.RegisterType<PackageInfoEnricher>().As<IPackageInfoEnricher>().AsImplementedInterfaces();
        // PackageInfoEnricher takes the first mapper whose PackageType equals the artifact's type;
        // the three types here all differ, so registration order does not change the result.
        builder.RegisterType<MavenPackageNameExtractor>().As<IPackageInfoMapper>().AsImplementedInterfaces();
        builder.RegisterType<GoLangPackageNameExtractor>().As<IPackageInfoMapper>().AsImplementedInterfaces();
        builder.RegisterType<IosPackageNameExtractor>().As<IPackageInfoMapper>().AsImplementedInterfaces();

        builder.RegisterType<OsInfoProvider>().As<IOsInfoProvider>().AsImplementedInterfaces();

        return builder;
    }

    public static ContainerBuilder AddStorage(this ContainerBuilder builder, bool shouldRegisterStorageService)
    {
        // Only environment variables feed the storage configuration; no settings files are read
        // here.
        var configuration = new ConfigurationBuilder()
            .AddEnvironmentVariables()
            .Build();

        ServiceCollection services = new ServiceCollection();

        // With false, AddNullStorage registers in place of the real storage.
        if (shouldRegisterStorageService)
        {
            services.AddStorage(configuration);
        }
        else
        {
            services.AddNullStorage();
        }

        // Copies the collected Microsoft registrations into the Autofac builder.
        builder.Populate(services);

        return builder;
    }
}

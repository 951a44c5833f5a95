/*
 * Autofac module for S3 storage. It registers the local storage configuration, and registers the
 * storage service and client factory as themselves and as their interfaces. LocalProfileProvider
 * is registered as one shared instance.
 */
using Autofac;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.S3Storage;

/// <summary>
///     S3 Client related dependency injection configuration.
/// </summary>
public sealed class S3StorageServiceRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        Ensure.NotNull(nameof(builder), builder);

        builder.RegisterConfiguration<ILocalStorageServiceConfiguration>();

        builder.RegisterType<S3StorageService>()
            .AsSelf()
            .AsImplementedInterfaces();

        builder.RegisterType<ClientFactory>()
            .AsSelf()
            .AsImplementedInterfaces();

        builder.RegisterType<LocalProfileProvider>().SingleInstance();
    }
}

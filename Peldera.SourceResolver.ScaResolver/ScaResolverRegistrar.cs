/*
 * Wires up the Autofac container for the resolver: local command execution, the scan executor and
 * the shared source resolver module. It then adds empty permissions and configuration managers,
 * the fixed feature flag stub and the manifest file handling.
 */
using Autofac;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.CacheProvider;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;

namespace Peldera.SourceResolver.ScaResolver;

public sealed class ScaResolverRegistrar : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Local command execution is registered before the executor and the shared module that may
        // depend on it.
        builder.RegisterModule<LocalCommandExecutorRegistrar>();

        builder.RegisterType<ScaResolverScanExecutor>()
            .AsImplementedInterfaces();

        // Autofac uses the last registration of a service as its default, so the registrations
        // below take precedence over any the shared module makes for the same services.
        builder.RegisterModule<SourceResolverRegistrar>();        

        builder.RegisterType<ScaResolverContextProvider>()
            .As<ISourceResolverContextProvider>()
            .SingleInstance();

        builder.RegisterType<EmptyPermissionsManager>().As<IPermissionsManager>().SingleInstance();

        builder.RegisterType<EmptyConfigurationManager>().As<IConfigurationManager>().SingleInstance();

        // A single pre-built decorator object is handed out for every interface it implements.
        builder.RegisterInstance(new DistributedCacheProviderDecorator()).AsImplementedInterfaces();
        
        // With no lifetime given, Autofac's default creates a new stub per resolution; it holds no
        // instance state.
        builder.RegisterType<FeatureFlagsEvaluatorStub>().AsImplementedInterfaces();
        
        // Configuration
        builder.RegisterInstance(new ScaResolverConfiguration()).As<ISourceResolverConfiguration>().SingleInstance();

        // Manifest Files
        builder.RegisterType<ManifestFilesContextProvider>().As<IManifestFilesContextProvider>().SingleInstance();
        // Both interfaces resolve to the same class, with a fresh instance per resolution; state
        // is kept only in the shared provider.
        builder.RegisterType<ScaResolverStoreManifests>().As<IStoreManifestFiles>().As<IStoreScanFiles>().InstancePerDependency();
    }
}

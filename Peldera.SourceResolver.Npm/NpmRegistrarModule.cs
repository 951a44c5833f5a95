/*
 * An Autofac module that wires the npm resolver's services, all created fresh on each resolve.
 * Some services are registered under a key or name, so consumers can choose one implementation
 * explicitly.
 */
using Autofac;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every type in the assembly that holds IAssemblyAnchor is exposed under all of its
        // interfaces, with a new instance per dependency.
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();

        // Both INpmService implementations are also registered under a key, so a consumer can ask
        // for a specific one rather than the default.
        builder.RegisterType<NpmService>().AsImplementedInterfaces().InstancePerDependency().Keyed<INpmService>("NpmService");
        builder.RegisterType<NpmPartialResultFallbackService>().AsImplementedInterfaces().InstancePerDependency().Keyed<INpmService>("NpmPartialResultFallbackService");

        builder.RegisterType<Npm6CommandProvider>().AsImplementedInterfaces().InstancePerDependency()
            .Keyed<INpmCommandProvider>("Npm6CommandProvider");
        
        builder.RegisterType<Npm7CommandProvider>().AsImplementedInterfaces().InstancePerDependency()
            .Keyed<INpmCommandProvider>("Npm7CommandProvider");

        // This registration exposes the executor only by the name "NpmCommandExecutor", not as a
        // plain interface.
        builder.RegisterType<NpmCommandExecutor>().Named<INpmCommandExecutor>("NpmCommandExecutor");

        builder.RegisterType<NpmDependencyResolver>().Named<IDependencyResolver>("NpmDependencyResolver");
    }
}

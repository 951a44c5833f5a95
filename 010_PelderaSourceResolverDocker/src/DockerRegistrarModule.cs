/*
 * Registers the Docker resolver's services with Autofac: every assembly type under its interfaces
 * with a new instance per resolve, except the options provider, which is a single shared instance.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerRegistrarModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // The provider is excluded here so that its only registration is the single instance
        // below.
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .Where(g => g.Name != nameof(DockerResolveOptionsProvider))
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // The name matches the resolver name used by the resolution configuration and the options.
        builder.RegisterType<DockerDependencyResolver>()
            .Named<IContainerResolver>("DockerDependencyResolver");

        builder.RegisterType<DockerResolveOptionsProvider>().As<IDockerResolveOptionsProvider>().SingleInstance();
    }
}

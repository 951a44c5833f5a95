/*
 * Registers this assembly's types with Autofac. Every type except the two named exclusions is
 * exposed through its interfaces and created anew per dependency. The Docker resolver is
 * registered under a name, and the two build-argument collectors are keyed by their class names.
 */
using Autofac;
using Peldera.SourceResolver.Docker.BuildArguments;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .Where(g => g.Name != nameof(DockerResolveOptionsProvider) && g.Name != "ImageResolverS3LogDecorator")
            .AsImplementedInterfaces()
            .InstancePerDependency();
      
        builder.RegisterType<DockerDependencyResolver>().Named<IContainerResolver>("DockerDependencyResolver");
        // A single instance is needed so that options set by the resolver and options read by
        // other steps go through the same AsyncLocal.
        builder.RegisterType<DockerResolveOptionsProvider>().As<IDockerResolveOptionsProvider>().SingleInstance();
        builder.RegisterType<BuildArgumentsCollectorDockerfile>()
            .AsImplementedInterfaces()
            .InstancePerDependency()
            .Keyed<IBuildArgumentsCollector>(nameof(BuildArgumentsCollectorDockerfile));
        builder.RegisterType<BuildArgumentsCollectorEnv>()
            .AsImplementedInterfaces()
            .InstancePerDependency()
            .Keyed<IBuildArgumentsCollector>(nameof(BuildArgumentsCollectorEnv));
    }
}

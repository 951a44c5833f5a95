/*
 * Registers every type in this assembly under its implemented interfaces with a new instance per
 * resolve, and also names the resolver for keyed lookup.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<MavenDependencyResolver>().Named<IDependencyResolver>("MavenDependencyResolver");
    }
}

/*
 * Registers the types of the assembly holding AssemblyAnchor under their interfaces, creating a
 * new instance per resolve, and names the sbt resolver.
 */
using Autofac;
using System.Reflection;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Sbt;

public sealed class SbtRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();
        // This name matches the DependencyResolver value in SbtResolutionConfiguration.
        builder.RegisterType<SbtDependencyResolver>()
            .Named<IDependencyResolver>(nameof(SbtDependencyResolver));
    }
}

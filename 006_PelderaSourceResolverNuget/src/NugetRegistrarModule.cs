/*
 * Registers every type in the assembly holding AssemblyAnchor against its interfaces, with a new
 * instance per resolve, then registers both resolvers as IDependencyResolver under their class
 * names, the names the resolution configurations give.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();
        
        builder.RegisterType<NugetDependencyResolver>().Named<IDependencyResolver>(nameof(NugetDependencyResolver));
        builder.RegisterType<NugetLegacyDependencyResolver>().Named<IDependencyResolver>(nameof(NugetLegacyDependencyResolver));

    }
}

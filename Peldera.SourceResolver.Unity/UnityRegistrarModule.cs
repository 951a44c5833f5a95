/*
 * Autofac setup: every type in the assembly holding IAssemblyAnchor is exposed as its implemented
 * interfaces with a new instance per resolve. The resolver is also registered under the name that
 * UnityResolveOptions passes to its base.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Unity.DependencyResolution;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Unity;

public sealed class UnityRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces().InstancePerDependency();
        builder.RegisterType<UnityDependencyResolver>().Named<IDependencyResolver>("UnityDependencyResolver");
    }
}

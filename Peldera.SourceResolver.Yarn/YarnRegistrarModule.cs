/*
 * Registers every type in IAssemblyAnchor's assembly under its implemented interfaces, with a new
 * instance per resolve. It also registers YarnDependencyResolver under the name
 * "YarnDependencyResolver", which YarnResolveOptions passes to its base.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<YarnDependencyResolver>().Named<IDependencyResolver>("YarnDependencyResolver");
    }
}

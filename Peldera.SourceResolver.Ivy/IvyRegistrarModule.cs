/*
 * Registers every type in the Ivy assembly against its interfaces, with a new instance for each
 * dependency, and also registers the resolver under the name IvyDependencyResolver for named
 * IDependencyResolver lookup.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces().InstancePerDependency();

            builder.RegisterType<IvyDependencyResolver>()
                .Named<IDependencyResolver>(nameof(IvyDependencyResolver));
        }
    }
}

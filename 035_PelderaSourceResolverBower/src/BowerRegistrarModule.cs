/*
 * Registers every type in this assembly under all the interfaces it implements, with a new
 * instance per resolve, and also registers the resolver under its class name, the same name that
 * BowerResolveOptions passes as its resolver name.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using System.Reflection;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();
            builder.RegisterType<BowerDependencyResolver>().Named<IDependencyResolver>(nameof(BowerDependencyResolver));
        }
    }
}

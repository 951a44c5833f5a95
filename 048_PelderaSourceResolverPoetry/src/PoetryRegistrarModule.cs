/*
 * Autofac module that registers every type in the AssemblyAnchor assembly under all its
 * interfaces, with a new instance per resolve.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Poetry
{
    public sealed class PoetryRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // Adds a named IDependencyResolver registration so callers can pick this resolver by
            // its class name.
            builder
                .RegisterType<PoetryDependencyResolver>()
                .Named<IDependencyResolver>(nameof(PoetryDependencyResolver));
        }
    }
}

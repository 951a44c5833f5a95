/*
 * Registers the resolver's dependencies with Autofac. Every type in the assembly is exposed
 * through its interfaces with a new instance for each resolve, and the resolver is also registered
 * under its class name.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.GoModules
{
    public sealed class GoModulesRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly).AsImplementedInterfaces()
                .InstancePerDependency();

            // The name registration lets callers pick this IDependencyResolver by the name string
            // that GoModulesResolveOptions passes to its base.
            builder.RegisterType<GoModulesDependencyResolver>().Named<IDependencyResolver>(
                nameof(GoModulesDependencyResolver));
        }
    }
}

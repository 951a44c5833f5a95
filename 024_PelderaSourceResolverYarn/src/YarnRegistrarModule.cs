/*
 * Registers every type in this assembly under the interfaces it implements, with a new instance
 * per resolve, and also registers the Yarn resolver by name.
 */
using System.Reflection;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();
            
        // The registration name matches the DependencyResolver string in
        // YarnResolutionConfiguration, so the resolver can be found by that name.
        builder.RegisterType<YarnDependencyResolver>().Named<IDependencyResolver>(nameof(YarnDependencyResolver));
    }
}

/*
 * Registers every type in this assembly under its interfaces, with a new instance per resolve, and
 * also registers the resolver under its class name so it can be picked by that name.
 */
using System.Reflection;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<CocoaPodsDependencyResolver>().Named<IDependencyResolver>(
            nameof(CocoaPodsDependencyResolver));
    }
}

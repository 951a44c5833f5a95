/*
 * Registers the types in IAssemblyAnchor's assembly under their interfaces, with a new instance
 * per resolve. It also names the resolver so callers can pick it by name.
 */
using System.Reflection;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm;

public sealed class SwiftPmRegistrarModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<SwiftDependencyResolver>()
            .Named<IDependencyResolver>(nameof(SwiftDependencyResolver));
    }
}

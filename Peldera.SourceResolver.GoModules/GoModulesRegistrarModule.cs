/*
 * Registers this assembly's types against all their interfaces, with a new instance per
 * resolution. It also registers the resolver under its class name, the same name
 * GoModulesResolveOptions passes to its base.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();
        builder.RegisterType<GoModulesDependencyResolver>().Named<IDependencyResolver>(nameof(GoModulesDependencyResolver));
    }
}

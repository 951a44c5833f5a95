/*
 * Registers with Autofac every type in the assembly holding AssemblyAnchor under its interfaces,
 * one new instance per resolve, plus the Go resolver keyed by its class name.
 */
using System.Reflection;
using Autofac;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesRegistrarModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();
        builder.RegisterType<GoModulesDependencyResolver>().Named<PackageManagersDomain.DependencyResolution.IDependencyResolver>(nameof(GoModulesDependencyResolver));
    }
}

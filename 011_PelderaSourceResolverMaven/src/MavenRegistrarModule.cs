/*
 * Autofac module that registers every type in this assembly under its implemented interfaces with
 * a new instance per resolve. It also registers MavenDependencyResolver as an IDependencyResolver
 * named after its class.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
public sealed class MavenRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();
        builder.RegisterType(typeof(MavenDependencyResolver)).Named<IDependencyResolver>(nameof(MavenDependencyResolver));
    }
}

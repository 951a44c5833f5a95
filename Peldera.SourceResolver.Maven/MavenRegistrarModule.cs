/*
 * Registers with Autofac every type in this assembly under its implemented interfaces, creating a
 * new instance per resolution.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
public sealed class MavenRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(
            typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // The name matches the resolver name MavenResolveOptions hands to its base class.
        builder.RegisterType<MavenDependencyResolver>()
            .Named<IDependencyResolver>("MavenDependencyResolver");
    }
}

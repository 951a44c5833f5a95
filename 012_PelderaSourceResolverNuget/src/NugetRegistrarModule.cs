/*
 * Registers every type in the assembly of AssemblyAnchor against its implemented interfaces, with
 * a new instance per resolve. It then adds both NuGet resolvers as IDependencyResolver, each named
 * after its own class.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using System.Reflection;


namespace Peldera.SourceResolver.Nuget;

/// <summary>
/// Dependency Injection module for Nuget dependency resolver
/// </summary>
public sealed class NugetRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<Nuget.NugetDependencyResolver>()
            .Named<IDependencyResolver>(nameof(NugetDependencyResolver));

        builder.RegisterType<Nuget.NugetLegacyDependencyResolver>()
            .Named<IDependencyResolver>(nameof(NugetLegacyDependencyResolver));
    }
}

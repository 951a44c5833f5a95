/*
 * Registers this assembly's types with Autofac, each as its implemented interfaces with a new
 * instance per resolve.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Peldera.SourceResolver.Nuget.DepsJson;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Nuget;

[ExcludeFromCodeCoverage]
public sealed class NugetRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();
        // The three resolvers are also registered under string keys. Two of these keys are the
        // nameof strings that NugetResolveOptions and the analyzer write into ResolveOptions.
        builder.RegisterType<NugetDependencyResolver>().Named<global::Peldera.SourceResolver.PackageManagersDomain.DependencyResolution.IDependencyResolver>("NugetDependencyResolver");
        builder.RegisterType<NugetLegacyDependencyResolver>().Named<global::Peldera.SourceResolver.PackageManagersDomain.DependencyResolution.IDependencyResolver>("NugetLegacyDependencyResolver");
        builder.RegisterType<DepsJsonDependencyResolver>().Named<global::Peldera.SourceResolver.PackageManagersDomain.DependencyResolution.IDependencyResolver>("DepsJsonDependencyResolver");
    }
}

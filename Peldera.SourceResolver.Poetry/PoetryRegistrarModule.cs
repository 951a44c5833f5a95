/*
 * Registers every type in the assembly holding IAssemblyAnchor under all the interfaces it
 * implements, with a new instance for each resolve.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.Poetry;

public sealed class PoetryRegistrarModule: Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
               .AsImplementedInterfaces()
               .InstancePerDependency();

        // This name must stay equal to the resolver name that PoetryResolveOptions passes to its
        // base, nameof(PoetryDependencyResolver).
        builder.RegisterType<PoetryDependencyResolver>()
               .Named<PackageManagersDomain.DependencyResolution.IDependencyResolver>(
                   nameof(PoetryDependencyResolver));
        }
}

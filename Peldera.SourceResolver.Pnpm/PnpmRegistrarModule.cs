/*
 * Registers every type in the Pnpm assembly against its interfaces, created fresh per resolve, and
 * the resolver also under its class name.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Pnpm;

public sealed class PnpmRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<PnpmDependencyResolver>()
            .Named<IDependencyResolver>(nameof(PnpmDependencyResolver));
    }
}

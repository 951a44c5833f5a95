/*
 * Registers the Cpan components with Autofac. Every type in the assembly holding IAssemblyAnchor
 * is registered under all its interfaces, CpanService is registered explicitly, and the resolver
 * is registered under the key CpanDependencyResolver. CpanDependencyResolver compares that same
 * string against ResolveOptions.DependencyResolver before doing any work.
 */
using System.Reflection;
using Autofac;
using Peldera.SourceResolver.Cpan.Services;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Cpan;

public sealed class CpanRegistrarModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<CpanService>()
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<CpanDependencyResolver>()
            .Named<IDependencyResolver>("CpanDependencyResolver");
    }
}

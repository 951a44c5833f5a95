/*
 * Registers the Carthage package's components with the Autofac container.
 */
using Autofac;
using Peldera.SourceResolver.Carthage.Providers;
using Peldera.SourceResolver.GitHubClientBalancer.Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Carthage;

public sealed class CarthageRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Every type in the assembly of IAssemblyAnchor is exposed under all its interfaces, with
        // a new instance per resolve.
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // One disposable folder per lifetime scope, shared by the components resolved in that
        // scope.
        builder.RegisterType<CarthageDisposableFolder>().AsImplementedInterfaces().InstancePerLifetimeScope();
        // Registered by name, so callers select this resolver through the nameof key.
        builder.RegisterType<CarthageDependencyResolver>().Named<IDependencyResolver>(nameof(CarthageDependencyResolver));
        builder.RegisterGithubClientBalancer();
    }
}

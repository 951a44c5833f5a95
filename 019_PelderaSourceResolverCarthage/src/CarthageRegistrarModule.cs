/*
 * Autofac module for Carthage: registers every type in AssemblyAnchor's assembly under its
 * interfaces with a new instance per resolve, then CarthageDisposableFolder shared per lifetime
 * scope, the named resolver, and the GitHub client balancer.
 */
using Autofac;
using Peldera.SourceResolver.Carthage.Providers;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.GitHubClientBalancer.Autofac;

namespace Peldera.SourceResolver.Carthage
{
    public sealed class CarthageRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
	        var assemblies = new[]
	        {
		        typeof(AssemblyAnchor).Assembly
	        };
	        
	        builder
				.RegisterAssemblyTypes(assemblies)
				.AsImplementedInterfaces()
                .InstancePerDependency();

            builder
                .RegisterType<CarthageDisposableFolder>()
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
            
            // This name matches the DependencyResolver string of CarthageResolutionConfiguration
            // and the resolver name given by CarthageResolveOptions.
            builder.RegisterType<CarthageDependencyResolver>()
                .Named<IDependencyResolver>(nameof(CarthageDependencyResolver));
            
            builder.RegisterGithubClientBalancer();
        }
    }
}

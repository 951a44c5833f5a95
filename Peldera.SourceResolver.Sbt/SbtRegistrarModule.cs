/*
 * Autofac module that registers this assembly's types and the sbt dependency resolver.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Sbt
{
    public sealed class SbtRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();
            // The registration name must match the resolver name stored in ResolveOptions by
            // SbtResolveOptionsAnalyzer.
            builder.RegisterType<SbtDependencyResolver>().Named<IDependencyResolver>(nameof(SbtDependencyResolver));
        }
    }
}

/*
 * Registers the Composer resolver's types with Autofac. Every type in the assembly is registered
 * under its interfaces. The two Composer services are also keyed by class name so
 * ComposerDependencyResolver can fetch them through IIndex. The resolver is named so the
 * DependencyResolver string in the configuration can find it.
 */
using Autofac;
using Peldera.SourceResolver.Composer.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Composer
{
    public sealed class ComposerRegistrarModule: Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder
                .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder
              .RegisterType<ComposerService>()
              .AsImplementedInterfaces()
              .InstancePerDependency()
              .Keyed<IComposerService>(nameof(ComposerService));

            builder
              .RegisterType<ComposerFallbackService>()
              .AsImplementedInterfaces()
              .InstancePerDependency()
              .Keyed<IComposerService>(nameof(ComposerFallbackService));

            builder.RegisterType<ComposerDependencyResolver>().Named<IDependencyResolver>(nameof(ComposerDependencyResolver));
        }
    }
}

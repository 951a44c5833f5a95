/*
 * Registers the Composer assembly's types with Autofac, then registers the two Composer services
 * under the keys the resolver looks up, and the resolver itself under its class name.
 */
using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Composer.Services;

namespace Peldera.SourceResolver.Composer
{
    public sealed class ComposerRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(new[] { typeof(AssemblyAnchor).Assembly })
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // These keyed registrations add to the assembly-wide ones; each resolution creates a
            // new instance.
            builder.RegisterType<ComposerService>().AsImplementedInterfaces().InstancePerDependency().Keyed<IComposerService>("ComposerService");
            builder.RegisterType<ComposerFallbackService>().AsImplementedInterfaces().InstancePerDependency().Keyed<IComposerService>("ComposerFallbackService");

			builder.RegisterType<ComposerDependencyResolver>().Named<IDependencyResolver>(nameof(ComposerDependencyResolver));
        }
    }
}

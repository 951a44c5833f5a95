/*
 * Registers the Gradle resolver's types with Autofac. Every type in the assembly that holds
 * IAssemblyAnchor is registered under all its interfaces, with a new instance for each resolution,
 * except pre-processors and fallback templates. Those, together with the two dependency resolvers,
 * are then registered one by one under their class names, so consumers choose a specific
 * implementation by key or name.
 */
using System.Linq;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Gradle.Fallback.Templates;
using Peldera.SourceResolver.Gradle.QuickAnalysisGradle;
using Peldera.SourceResolver.Gradle.PreProcessors;

namespace Peldera.SourceResolver.Gradle
{
    public sealed class GradleRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
				.Where(t => !t.GetInterfaces().Contains(typeof(IPreProcessor)))
				.Where(t => !t.GetInterfaces().Contains(typeof(IFallbackTemplate)))
                .AsImplementedInterfaces()
                .InstancePerDependency();

            builder.RegisterType<GradleDependencyResolver>().Named<IDependencyResolver>(nameof(GradleDependencyResolver));
            builder.RegisterType<GradleQuickDependencyResolver>().Named<IDependencyResolver>(nameof(GradleQuickDependencyResolver));
            // Keyed registrations with AsSelf let a pre-processor or template be resolved either
            // by its class-name key or directly by its concrete type.
            builder.RegisterType<CommentsPreProcessor>().Keyed<IPreProcessor>(nameof(CommentsPreProcessor)).AsSelf().InstancePerDependency();
            builder.RegisterType<DeprecatedMethodsPreProcessor>().Keyed<IPreProcessor>(nameof(DeprecatedMethodsPreProcessor)).AsSelf().InstancePerDependency();
            builder.RegisterType<CommonTemplate>().Keyed<IFallbackTemplate>(nameof(CommonTemplate)).AsSelf().InstancePerDependency();
            builder.RegisterType<AndroidTemplate>().Keyed<IFallbackTemplate>(nameof(AndroidTemplate)).AsSelf().InstancePerDependency();
            builder.RegisterType<Fallback.Templates.FallbackToMaven.MavenTemplate>().Keyed<IFallbackTemplate>(nameof(Fallback.Templates.FallbackToMaven.MavenTemplate)).AsSelf().InstancePerDependency();
        }
    }
}

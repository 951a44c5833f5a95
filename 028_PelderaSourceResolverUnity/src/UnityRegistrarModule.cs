using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Unity;

/// <summary> Autofac module that registers Unity dependency services. </summary>
public sealed class UnityRegistrarModule : Module
{
    /// <summary> Registers assembly types and named Unity services. </summary>
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<UnityDependencyResolver>()
            .Named<IDependencyResolver>(nameof(UnityDependencyResolver));
    }
}

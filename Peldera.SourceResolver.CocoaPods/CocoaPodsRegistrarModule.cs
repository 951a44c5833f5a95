using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.CocoaPods;

/// <summary>
/// Registers every type in this assembly under its implemented interfaces, one new instance per
/// resolve. The dependency resolver is also registered under the name
/// "CocoaPodsDependencyResolver", matching the name in CocoaPodsResolveOptions.
/// </summary>
public sealed class CocoaPodsRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
               .AsImplementedInterfaces()
               .InstancePerDependency();

        builder.RegisterType<CocoaPodsDependencyResolver>()
               .Named<IDependencyResolver>("CocoaPodsDependencyResolver");
    }
}

/*
 * Registers every type in this assembly under each interface it implements, with a new instance
 * per resolution. It also registers the resolver under a name.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.RubyGems;

public sealed class RubyGemsRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
           .AsImplementedInterfaces()
           .InstancePerDependency();

        // The name matches the one RubyGemsResolveOptions passes to its base class.
        builder.RegisterType<RubyGemsDependencyResolver>()
           .Named<IDependencyResolver>(nameof(RubyGemsDependencyResolver));
    }
}

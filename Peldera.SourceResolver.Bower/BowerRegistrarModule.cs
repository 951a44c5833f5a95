/*
 * Autofac module that registers every type in the assembly of IAssemblyAnchor under all the
 * interfaces it implements, with a new instance for each resolution.
 */
#region

using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

#endregion

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // Also registers the resolver under the key "BowerDependencyResolver", the same text
            // that BowerResolveOptions passes to its base as the resolver name.
            builder.RegisterType<BowerDependencyResolver>().Named<IDependencyResolver>("BowerDependencyResolver");
        }
    }
}

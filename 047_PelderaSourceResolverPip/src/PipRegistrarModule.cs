/*
 * Registers each type of this assembly under every interface it implements, with a fresh instance
 * per resolve. It also registers the pip resolver under a fixed name.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Pip.Services;

namespace Peldera.SourceResolver.Pip;

 public sealed class PipRegistrarModule : Module
 {
     protected override void Load(ContainerBuilder builder)
     {
         builder
             .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
             .AsImplementedInterfaces()
             .InstancePerDependency();

         // This name must equal the resolver string used by PipResolutionConfiguration and
         // PipResolveOptions.
         builder
            .RegisterType<PipDependencyResolver>()
            .Named<IDependencyResolver>("PipDependencyResolver");
     }
 }

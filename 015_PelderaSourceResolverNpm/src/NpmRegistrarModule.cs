/*
 * Wires the npm resolver into Autofac: every type in the assembly is registered by its interfaces,
 * two INpmService implementations are also given keys, and the resolver is named. A fresh instance
 * is built on each resolve, so no registered object shares state across consumers.
 */
using System.Reflection;
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Npm.Services;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmRegistrarModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Uses the assembly that holds AssemblyAnchor, so every type in it becomes resolvable
            // through each interface it implements.
            builder
                .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // The key lets a consumer pick this implementation by name when several INpmService
            // registrations exist.
            builder
                .RegisterType<NpmService>()
                .AsImplementedInterfaces()
                .InstancePerDependency()
                .Keyed<INpmService>("NpmService");

            // Registered under its own key so it can be chosen instead of NpmService.
            builder
                .RegisterType<NpmPartialResultFallbackService>()
                .AsImplementedInterfaces()
                .InstancePerDependency()
                .Keyed<INpmService>("NpmPartialResultFallbackService");

            // This name must match the DependencyResolver string in NpmResolutionConfiguration and
            // in the NpmResolveOptions base call, or resolution by name finds nothing.
            builder
                .RegisterType<NpmDependencyResolver>()
                .Named<IDependencyResolver>("NpmDependencyResolver");
        }
    }
}

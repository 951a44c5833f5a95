/*
 * Registers the npm resolver's services in an Autofac container. It first scans the whole assembly
 * and registers every type as its interfaces. It then registers specific services again under keys
 * or names, so callers can pick one implementation explicitly.
 */
using Autofac;
using Peldera.SourceResolver.Npm.Services;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmRegistrarModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Every type in the assembly becomes resolvable through each interface it implements,
            // with a new instance per resolution.
            builder
                .RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
                .AsImplementedInterfaces()
                .InstancePerDependency();

            // Registered both as its interfaces and under a key, so consumers can ask for this
            // implementation by name.
            builder.RegisterType<NpmService>()
                .AsImplementedInterfaces()
                .InstancePerDependency()
                .Keyed<INpmService>(nameof(NpmService));

            builder.RegisterType<NpmPartialResultFallbackService>()
                .AsImplementedInterfaces()
                .InstancePerDependency()
                .Keyed<INpmService>(nameof(NpmPartialResultFallbackService));

            builder.RegisterType<Npm6CommandProvider>()
                .AsImplementedInterfaces()
                .InstancePerDependency()
                .Keyed<INpmCommandProvider>(nameof(Npm6CommandProvider));

            builder.RegisterType<Npm7CommandProvider>()
                .AsImplementedInterfaces()
                .InstancePerDependency()
                .Keyed<INpmCommandProvider>(nameof(Npm7CommandProvider));

            // Only a named registration, with no AsImplementedInterfaces, so this line adds just
            // the name "NpmCommandExecutor".
            builder.RegisterType<NpmCommandExecutor>()
                .Named<INpmCommandExecutor>(nameof(NpmCommandExecutor));

            builder.RegisterType<NpmDependencyResolver>()
                .Named<PackageManagersDomain.DependencyResolution.IDependencyResolver>(nameof(NpmDependencyResolver));
        }
    }
}

/*
 * Autofac module for the pip resolver assembly. It first registers every type in the assembly
 * against all its interfaces. It then adds keyed registrations, so that consumers can pick one
 * implementation of a shared interface by name.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Peldera.SourceResolver.Pip.DependencyResolution;
using Module = Autofac.Module;

namespace Peldera.SourceResolver.Pip;

public sealed class PipRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Each resolve creates a new instance, so no state is shared between consumers through
        // these registrations.
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // The names must match the strings used in IIndex lookups, such as
        // "RequirementsResolution" in PipRequirementsDependencyResolver's constructor.
        builder.RegisterType<PipRequirementsDependencyResolver>().Named<PackageManagersDomain.DependencyResolution.IDependencyResolver>("PipRequirementsDependencyResolver");
        builder.RegisterType<PipSetupToolsDependencyResolver>().Named<PackageManagersDomain.DependencyResolution.IDependencyResolver>("PipSetupToolsDependencyResolver");

        builder.RegisterType<SetupToolsResolution>().Named<IPipResolutionService>("SetupToolsResolution");
        builder.RegisterType<RequirementsResolution>().Named<IPipResolutionService>("RequirementsResolution");
    }
}

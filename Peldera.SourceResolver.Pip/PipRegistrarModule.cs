/*
 * Autofac module that registers every type in the assembly of IAssemblyAnchor under its
 * implemented interfaces, with a new instance per resolve. It then adds named registrations so the
 * three dependency resolvers and two pip resolution services can be looked up by class name.
 */
using Autofac;
using Autofac.Core;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Pip.DependencyResolution;

namespace Peldera.SourceResolver.Pip;

/// <inheritdoc />
public sealed class PipRegistrarModule : Module
{
    /// <inheritdoc />
    protected override void Load(ContainerBuilder builder)
    {
        builder
            .RegisterAssemblyTypes(typeof(IAssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // Registration names come from nameof, matching the keys used in lookups such as
        // pipResolutionServices[nameof(RequirementsResolution)] and the resolver name set by
        // PipQuickResolveOptionsAnalyzer.
        builder.RegisterType<PipRequirementsDependencyResolver>()
            .Named<IDependencyResolver>(nameof(PipRequirementsDependencyResolver));
        builder.RegisterType<PipSetupToolsDependencyResolver>()
            .Named<IDependencyResolver>(nameof(PipSetupToolsDependencyResolver));
        builder.RegisterType<PipQuickRequirementsDependencyResolver>()
            .Named<IDependencyResolver>(nameof(PipQuickRequirementsDependencyResolver));
        builder.RegisterType<SetupToolsResolution>()
            .Named<IPipResolutionService>(nameof(SetupToolsResolution));
        builder.RegisterType<RequirementsResolution>()
            .Named<IPipResolutionService>(nameof(RequirementsResolution));
    }
}

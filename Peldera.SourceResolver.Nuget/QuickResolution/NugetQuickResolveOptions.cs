/*
 * Options attached to each matched file: production dependencies, labelled with the resolver's
 * name. The resolver accepts only this type.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Nuget.QuickResolution;

public sealed class NugetQuickResolveOptions : ResolveOptions
{
    public NugetQuickResolveOptions() : base(DependencyType.Prod, nameof(NugetQuickDependencyResolver), false)
    {
    }
}

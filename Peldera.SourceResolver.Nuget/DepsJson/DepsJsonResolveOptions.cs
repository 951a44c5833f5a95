/*
 * Fixed resolve options for a single deps.json file, passing the DepsJson dependency type and the
 * resolver's name to the base options.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Nuget.DepsJson;

public sealed class DepsJsonResolveOptions : ResolveOptions
{
    public DepsJsonResolveOptions()
        : base(DependencyType.DepsJson, nameof(DepsJsonDependencyResolver), false)
    {
    }
}

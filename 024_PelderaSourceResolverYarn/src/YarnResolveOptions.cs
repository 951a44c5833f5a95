/*
 * Resolve options for one Yarn project, carrying workspace entries that map workspace path to
 * workspace name.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnResolveOptions : ResolveOptions
{
    public YarnResolveOptions(IDictionary<string, string> workspaces = default): base(DependencyType.Yarn, nameof(YarnDependencyResolver))
    {
        // A null argument becomes an empty dictionary, so the resolver's workspace loop can always
        // iterate.
        Workspaces = workspaces ?? new Dictionary<string, string>();
    }
        
    public IDictionary<string, string> Workspaces { get; }
}

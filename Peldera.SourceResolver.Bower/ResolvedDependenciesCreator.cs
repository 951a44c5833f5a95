/*
 * Factory helpers that build Bower-typed resolved dependency records for both model versions,
 * passing fixed false flags and null or default collections for every other field.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Bower;

public static class ResolvedDependencyCreatorV1
{
    public static ResolvedDependencyV1 CreateBower(string name, string version, bool isDirect) =>
        new(name, version, isDirect, false, ResolvingModuleType.Bower, false, false, null, default(IEnumerable<ResolvedDependencyId>), default(IEnumerable<string>), false, false);
}

public static class ResolvedDependencyCreatorV2
{
    /// <summary>
    /// The V2 form also takes the node id from the caller; BowerTextTreeRow passes a new Guid.
    /// </summary>
    public static ResolvedDependencyV2 CreateBower(Guid nodeId, string name, string version, bool isDirect) =>
        new(nodeId, name, version, isDirect, false, ResolvingModuleType.Bower, false, false, null, default(IEnumerable<ChildDependencyId>), default(IEnumerable<string>), false, false);
}

/*
 * Builds a ResolvedDependencyV2 tagged as Carthage from the caller's id, name, version and two
 * flags, fixing the remaining two flags false and three trailing arguments null.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Carthage
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateCarthage(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, Peldera.SourceResolver.PackageManagersDomain.ResolvingModuleType.Carthage, false, false, null, null, null);
        }
    }
}

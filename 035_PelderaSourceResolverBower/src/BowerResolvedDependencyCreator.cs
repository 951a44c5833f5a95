/*
 * Factory helpers that build Bower resolved-dependency records in the two result shapes. Both fix
 * the module type to Bower and the same three boolean flags to false, and the V2 form also takes
 * the tree node id.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System;

namespace Peldera.SourceResolver.Bower
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateBower(string name, string version, bool isDirect)
        {
            return new ResolvedDependencyV1(name, version, isDirect, false, ResolvingModuleType.Bower, false, false);
        }
    }

    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateBower(Guid nodeId, string name, string version, bool isDirect)
        {
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, false, ResolvingModuleType.Bower, false, false);
        }
    }
}

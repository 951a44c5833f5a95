/*
 * Static factories that build Nuget-typed resolved-dependency records for the V1 and V2 models,
 * passing fixed values for every argument the caller does not supply.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateNuget(string name, string version, bool isDirect,
            IEnumerable<string> targetFrameworks)
        {
            // Only name, version, isDirect and targetFrameworks come from the caller; the rest are
            // fixed to false, null and default.
            return new ResolvedDependencyV1(name, version, isDirect, false, ResolvingModuleType.Nuget, false, false,
                null, default, targetFrameworks);
        }
    }

    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateNuget(Guid nodeId, string name, string version, bool isDirect,
            IEnumerable<string> targetFrameworks)
        {
            // Same fixed arguments as V1, with nodeId added as the first argument.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, false, ResolvingModuleType.Nuget, false,
                false, null, default, targetFrameworks);
        }
    }
}

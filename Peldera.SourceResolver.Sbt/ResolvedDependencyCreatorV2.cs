/*
 * Builds a ResolvedDependencyV2 for one sbt module under the caller's node id, with the module
 * type fixed to Sbt, both unnamed flags false and the remaining arguments at their default values.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Sbt
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateSbt(
            Guid nodeId,
            string organization,
            string name,
            string version,
            bool isDirect,
            bool isDevelopment)
        {
            // The id string is built exactly as in ResolvedDependencyCreatorV1, so both creators
            // name the same module identically, such as "org.typelevel:cats-core".
            return new ResolvedDependencyV2(
                nodeId,
                organization + ":" + name,
                version,
                isDirect,
                isDevelopment,
                ResolvingModuleType.Sbt,
                false,
                false,
                default(ResolvedDependencyAdditionalData),
                default(IEnumerable<ChildDependencyId>),
                default(IEnumerable<string>));
        }
    }
}

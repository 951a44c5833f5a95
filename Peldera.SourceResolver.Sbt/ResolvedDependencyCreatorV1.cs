/*
 * Builds a ResolvedDependencyV1 for one sbt module, fixing the module type to Sbt, passing false
 * for both unnamed boolean flags and leaving the last three arguments at their default values.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Sbt
{
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateSbt(
            string organization,
            string name,
            string version,
            bool isDirect,
            bool isDevelopment)
        {
            // Organization and name are joined with a colon, so "org.typelevel" and "cats-core"
            // give "org.typelevel:cats-core"; a null part becomes empty, giving for example
            // ":cats-core".
            return new ResolvedDependencyV1(
                organization + ":" + name,
                version,
                isDirect,
                isDevelopment,
                ResolvingModuleType.Sbt,
                false,
                false,
                default(ResolvedDependencyAdditionalData),
                default(IEnumerable<ResolvedDependencyId>),
                default(IEnumerable<string>));
        }
    }
}

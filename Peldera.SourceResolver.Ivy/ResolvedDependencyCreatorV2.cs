/*
 * Builds an Ivy dependency record, turning an organization, module name and version into a
 * ResolvedDependencyV2 tagged as Ivy.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System;

namespace Peldera.SourceResolver.Ivy
{
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateIvy(Guid nodeId, string organization, string name, string version, bool isDirect, bool isDevelopment)
        {
            // Organization and name are joined with a colon, so "org.example" and "core" give
            // "org.example:core"; the last two flags are false and the last three values null.
            return new ResolvedDependencyV2(
                nodeId,
                $"{organization}:{name}",
                version,
                isDirect,
                isDevelopment,
                Peldera.SourceResolver.PackageManagersDomain.ResolvingModuleType.Ivy,
                false,
                false,
                null,
                null,
                null);
        }
    }
}

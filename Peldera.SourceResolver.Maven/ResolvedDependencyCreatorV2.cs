/*
 * Builds a Maven ResolvedDependencyV2 whose name is the groupId and artifactId joined by a colon,
 * e.g. "org.sample" and "core" give "org.sample:core", while the separate ids go into the
 * additional data. Plugin and test flags are always false, and potentialPrivate and the module
 * type default to false and Maven.
 */
using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven
{
    internal static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateMaven(Guid nodeId, string groupId, string artifactId, string version, bool isDirect, bool isDevelopment,
            bool potentialPrivate = false, ResolvingModuleType resolvingModuleType = ResolvingModuleType.Maven)
        {
            return new ResolvedDependencyV2(
                nodeId: nodeId,
                name: groupId + ":" + artifactId,
                version: version,
                isDirect: isDirect,
                isDevelopment: isDevelopment,
                resolvingModuleType: resolvingModuleType,
                isPluginDependency: false,
                isTestDependency: false,
                additionalData: new ResolvedDependencyAdditionalData
                {
                    ArtifactId = artifactId,
                    GroupId = groupId
                },
                potentialPrivate: potentialPrivate);
        }
    }        
}

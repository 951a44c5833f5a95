using System;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven
{
    internal static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateMaven(Guid nodeId, string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependencyV2(
                nodeId: nodeId,
                fullName: groupId + ":" + artifactId,
                version: version,
                isDirect: isDirect,
                isDev: isDevelopment,
                type: ResolvingModuleType.Maven,
                parentsAreDev: false,
                hasAnyDirectParent: false,
                additionalData: new ResolvedDependencyAdditionalData
                {
                    ArtifactId = artifactId,
                    GroupId = groupId
                },
                childDependencies: null,
                parents: null,
                needsResolving: false,
                dependencyMissing: false);
        }
    }        
}

/*
 * Builds a Maven resolved dependency named groupId:artifactId, so groupId org.acme and artifactId
 * core give org.acme:core. It is tagged with the Maven individual-folder module type and marked as
 * neither from an unsupported manifest nor only referenced. The group and artifact ids are also
 * kept separately in its additional data.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven;

internal static class ResolvedDependencyCreatorV2
{
    public static ResolvedDependencyV2 CreateMaven(
        Guid nodeId, string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
    {
        return new ResolvedDependencyV2(
            nodeId,
            groupId + ":" + artifactId,
            version,
            isDirect,
            isDevelopment,
            PackageManagersDomain.ResolvingModuleType.MavenIndividualFolder,
            isDependencyFromUnsupportedPackageManagerFile: false,
            isOnlyReferenced: false,
            additionalData:
            new ResolvedDependencyAdditionalData
            {
                ArtifactId = artifactId,
                GroupId = groupId
            });
    }
}

/*
 * Builds a Maven-typed ResolvedDependencyV1 from group, artifact and version, keeping both
 * coordinates in the id and the additional data.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven;

public static class ResolvedDependencyCreatorV1
{
	public static ResolvedDependencyV1 CreateMaven(string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
	{
		// The id joins group and artifact with a colon, so org.example and lib give
		// org.example:lib; the truncated and duplicate flags start false.
		return new ResolvedDependencyV1(Id: groupId + ":" + artifactId, Version: version, IsDirectDependency: isDirect, IsDevelopmentDependency: isDevelopment, Type: ResolvingModuleType.MavenPackage, IsTruncated: false, IsDuplicate: false, AdditionalData: new ResolvedDependencyAdditionalData
		{
			ArtifactId = artifactId,
			GroupId = groupId
		}, null, null);
	}
}

/*
 * Builds a ResolvedDependencyV2 for a NuGet package from the caller's id, name, version, direct
 * flag and frameworks, with the remaining flags false and the two nullable arguments null.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget;

public static class ResolvedDependencyCreator
{
    public static ResolvedDependencyV2 CreateNuget(Guid nodeId, string name, string version, bool isDirect, IEnumerable<string> targetFrameworks)
    {
        return new ResolvedDependencyV2(nodeId, name, version,
            isDirect, false, ResolvingModuleType.Nuget, false, false, null, null, targetFrameworks);
    }
}

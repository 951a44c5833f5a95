/*
 * Provides a content hash that leaves out the node Guid and a copy of a dependency under a new
 * node Guid.
 */
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public static class ResolvedDependencyV2Extensions
{
    public static int GetHashCodeIgnoringNodeId(this ResolvedDependencyV2 item)
    {
        Ensure.NotNull("item", item);
        var hashCode = new HashCode();
        // Name and version are added instead of the whole Id, whose node Guid would otherwise make
        // equal content hash differently.
        hashCode.Add(item.Id.Name);
        hashCode.Add(item.Id.Version);
        hashCode.Add(item.IsDirect);
        hashCode.Add(item.IsDevelopment);
        hashCode.Add(item.IsPluginDependency);
        hashCode.Add(item.IsTestDependency);
        hashCode.Add(item.ResolvingModuleType);
        hashCode.Add(item.AdditionalData);

        // Target frameworks are sorted ordinally first, so {"b","a"} and {"a","b"} produce the
        // same hash.
        foreach (var targetFramework in item.TargetFrameworks.EmptyIfNull().OrderBy(t => t, StringComparer.Ordinal))
        {
            hashCode.Add(targetFramework);
        }

        // Children are ordered by their string form and only their name and version are added, so
        // their order does not change the hash, but a repeated child does.
        foreach (var child in item.Children.EmptyIfNull().OrderBy(p => p.ToString()))
        {
            hashCode.Add(child.Name);
            hashCode.Add(child.Version);
        }
        
        return hashCode.ToHashCode();
    }
    
    /// <summary>
    /// Returns a new node under nodeId with the same content. Children are rebuilt as new
    /// ChildDependencyId values, while AdditionalData and TargetFrameworks are passed on as they
    /// are.
    /// </summary>
    public static ResolvedDependencyV2 CloneDependency(this ResolvedDependencyV2 dependency, Guid nodeId)
    {
        var children = dependency.Children.Select(child => new ChildDependencyId(child.Name, child.Version)).ToList();

        return new ResolvedDependencyV2(
            nodeId,
            dependency.Id.Name,
            dependency.Id.Version,
            dependency.IsDirect,
            dependency.IsDevelopment,
            dependency.ResolvingModuleType,
            dependency.IsPluginDependency,
            dependency.IsTestDependency,
            dependency.AdditionalData,
            children,
            dependency.TargetFrameworks,
            dependency.PotentialPrivate,
            dependency.IsNpmVerified);
    }
}

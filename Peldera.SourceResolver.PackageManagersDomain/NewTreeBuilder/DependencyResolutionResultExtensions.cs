/*
 * Helpers over a DependencyResolutionResult's dependency list: counts, removal, a cast copy,
 * single-item wrapping and mapping to DependencyDto records. Map is the main path. It collapses
 * entries that share name, version and node id and turns each group into a DTO tagged with the
 * result's PackageManagerFile.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public static class DependencyResolutionResultExtensions
{
    public static int GetDirectDependenciesCount(this DependencyResolutionResult dependencyResolutionResult)
    {
        return dependencyResolutionResult.Dependencies.Count(x => x.IsDirect);
    }

    public static int GetDependenciesCount(this DependencyResolutionResult dependencyResolutionResult)
    {
        return dependencyResolutionResult.Dependencies.Count;
    }


    public static ICollection<ResolvedDependency> GetDependencies(this DependencyResolutionResult dependencyResolutionResult)
    {
        // Cast throws InvalidCastException if any element is not a ResolvedDependency. ToList
        // builds a new list, so removing from it does not affect the result.
        return dependencyResolutionResult.Dependencies.Cast<ResolvedDependency>().ToList();
    }

    public static void RemoveAllDependencies(this DependencyResolutionResult dependencyResolutionResult, Predicate<ResolvedDependency> match)
    {
        dependencyResolutionResult.Dependencies.RemoveAll(match);
    }

    public static void RemoveAllDependencies(this DependencyResolutionResult dependencyResolutionResult)
    {
        dependencyResolutionResult.Dependencies.Clear();
    }

    public static ICollection<ResolvedDependencyId> GetChildren(this ResolvedDependency resolvedDependency)
    {
        // Only ResolvedDependencyV1 exposes children here; any other type throws
        // NotSupportedException.
        if (resolvedDependency is ResolvedDependencyV1 dependencyV1)
        {
            return dependencyV1.Children;
        }
        throw new NotSupportedException();
    }

    public static IEnumerable<DependencyResolutionResult> ToArray(this DependencyResolutionResult source)
    {
        // Wraps the single result in a one-element sequence.
        return [source];
    }

    public static IEnumerable<DependencyDto> Map(this DependencyResolutionResult source)
    {
        // An empty result returns a new empty list without grouping.
        if (source.Dependencies.Any() is false)
        {
            return new List<DependencyDto>();
        }

        // The Select is not materialized, so the DTOs are built each time the returned sequence is
        // enumerated, from the dependencies present at that moment.
        return source.Dependencies
            .GroupBy(v => new { v.Id.Name, v.Id.Version, v.Id.NodeId })
            .Select(v =>
            {
                // Only the first entry in a group is used; the flags, additional data and children
                // of later duplicates are dropped.
                var dependency = v.First();
                
                var name = dependency.Id.Name;
                var version = dependency.Id.Version;
                var nodeId = dependency.Id.NodeId.ToString();
                
                var isDevelopment = dependency.IsDevelopment;
                var isDirect = dependency.IsDirect;
                var isPluginDependency = dependency.IsPluginDependency;
                var isTestDependency = dependency.IsTestDependency;
                var potentialPrivate = dependency.PotentialPrivate;
                var isNpmVerified = dependency.IsNpmVerified;
                
                var resolvingModuleType = dependency.ResolvingModuleType.ToString();
                // Null additional data stays null rather than becoming an empty DTO.
                DependencyDto.AdditionalDataDto? additionalDataDto = dependency.AdditionalData is null 
                    ? null : 
                    new DependencyDto.AdditionalDataDto
                    {
                        ArtifactId = dependency.AdditionalData.ArtifactId,
                        GroupId = dependency.AdditionalData.GroupId,
                        ResolvedUrl = dependency.AdditionalData.ResolvedUrl,
                    };

                // Null children likewise map to null, not to an empty list.
                var children = dependency.Children?.Select(x => new DependencyDto.NodeDto
                {
                    Name = x.Name,
                    NodeId = x.NodeId,
                    Version = x.Version,
                }).ToList();
                
                return new DependencyDto(
                    name,
                    version,
                    nodeId,
                    isDevelopment,
                    isDirect,
                    isPluginDependency,
                    isTestDependency,
                    potentialPrivate,
                    isNpmVerified,
                    resolvingModuleType,
                    additionalDataDto,
                    children,
                    source.PackageManagerFile);
            });
    }
}

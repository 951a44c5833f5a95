/*
 * A text-tree row with a settable hierarchy level and ignore flag, which converts to a
 * ResolvedDependencyV2 marked direct or not.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

public interface ITextTreeRow
{
    bool ShouldBeIgnored { get; set; }
    
    int Hierarchy { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect);
}

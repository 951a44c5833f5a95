/*
 * Lists the kinds of NuGet dependency, each pinned to an explicit integer value.
 */
namespace Peldera.SourceResolver.Nuget.Models;

public enum NugetDependencyType
{
    Transitive = 0,
    Direct = 1,
    Project = 2,
    CentralTransitive = 3
}

namespace Peldera.SourceResolver.Nuget.Models;

public enum NugetDependencyType
{
    /// <summary>
    /// Indirect
    /// This dependency is a dependency of a dependency, for example A depends on B, and B depends on C so C is a
    /// transitive dependency.
    /// </summary>
    Transitive,

    /// <summary>
    /// Direct
    /// This dependency is a direct dependency, for example A depends on B, and we resolved A so B is a direct
    /// dependency.
    /// </summary>
    Direct,

    /// <summary>
    /// Project
    /// This dependency is a project reference, for example A depends on B and B is a reference
    /// </summary>
    Project,

    CentralTransitive
}

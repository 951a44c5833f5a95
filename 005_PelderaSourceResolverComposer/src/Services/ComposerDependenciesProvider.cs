/*
 * Walks a Composer dependency tree depth first and registers each package with the dependency
 * resolution service. Versions come from the full installed list, and any package missing from the
 * production list is marked as dev. Children are resolved before their parent, so each child node
 * exists by the time the parent links to it. The extractedDependencies dictionary is shared across
 * calls and records each added node by its id.
 */
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Infra;

namespace Peldera.SourceResolver.Composer.Services;

public sealed class ComposerDependenciesProvider : IComposerDependenciesProvider
{
    public void ResolveDependency(ComposerDependency dependency,
        ComposerListResult composerAllList,
        ComposerListResult composerProdList,
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies)
    {
        ExtractDependenciesRecursive(dependency, composerAllList, composerProdList, dependencyResolutionService, extractedDependencies);
    }

    private static ResolvedDependencyV2? ExtractDependenciesRecursive(
        ComposerDependency dependency,
        ComposerListResult composerAllList,
        ComposerListResult composerProdList,
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies,
        bool isDirect = true)
    {
        // A package missing from the full installed list is skipped together with its whole
        // subtree.
        if (composerAllList.Dependencies.All(x => x.Name != dependency.Name))
        {
            return null;
        }

        var resolvedGetVersion = composerAllList.Dependencies.First(x => x.Name == dependency.Name);
        // For example, a package that is in the full list but not in the production list gets
        // isDev set to true.
        var isDev = composerProdList.Dependencies.FirstOrDefault(x => x.Name == dependency.Name) == null;

        // Only the top-level call is direct; every recursive call passes isDirect as false.
        var resolvedDependency = CreateDependency(Guid.NewGuid(), dependency.Name, resolvedGetVersion.Version, isDirect, isDev);
        var childNodes = new List<ResolvedDependencyV2>();
        foreach (var childDependency in dependency.Dependencies)
        {
            var resolved = composerAllList.Dependencies.FirstOrDefault(x =>
                x.Name == childDependency.Name);
            if (resolved != null)
            {
                // The child link is recorded for every installed child, even when the recursive
                // call below returns null.
                resolvedDependency.Children.Add(new ChildDependencyId(childDependency.Name, resolved.Version));
                var resolvedDeps = ExtractDependenciesRecursive(childDependency, composerAllList, composerProdList, dependencyResolutionService, extractedDependencies, isDirect: false);
                if (resolvedDeps != null)
                {
                    childNodes.Add(resolvedDeps);
                }
            }
        }

        // A leaf that is already recorded under the same id is not added again. A node that has
        // children is added again and overwrites its dictionary entry, so a shared subtree is
        // walked each time it appears.
        if (extractedDependencies.ContainsKey(resolvedDependency.Id) && dependency.Dependencies.None())
        {
            return null;
        } 
        
        // The parent is added before its child links, so both ends are registered when
        // AddChildDependency runs.
        dependencyResolutionService.AddDependency(resolvedDependency);
        extractedDependencies[resolvedDependency.Id] = resolvedDependency;
        AddChildren(dependencyResolutionService, resolvedDependency, childNodes);
        return resolvedDependency;
    }

    /// <summary>
    /// Links each collected child node to the parent in the service.
    /// </summary>
    private static void AddChildren(IDependencyResolutionService dependencyResolutionService, ResolvedDependencyV2 parent, IEnumerable<ResolvedDependencyV2> children)
    {
        foreach (var child in children)
        {
            dependencyResolutionService.AddChildDependency(parent, child);
        }
    }
    
    /// <summary>
    /// Every node is tagged with the Composer module type.
    /// </summary>
    private static ResolvedDependencyV2 CreateDependency(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment)
    {
        return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Composer);
    }
}

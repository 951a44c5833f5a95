/*
 * Turns one top-level entry of Composer's dependency tree into resolved dependency nodes, walking
 * its children depth first and registering each node and each parent-child link with the
 * resolution service. Versions come from the full installed list and the development flag from the
 * no-dev list. The caller's dictionary records what has been added, so repeated leaf packages are
 * not added twice.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Linq;
using Peldera.SourceResolver.Composer.Models;

namespace Peldera.SourceResolver.Composer.Services;

public sealed class ComposerDependenciesProvider : IComposerDependenciesProvider
{
    public void ResolveDependency(ComposerDependency dependency, ComposerCommandResults composerCommandResults, IDependencyResolutionService dependencyResolutionService,
        IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies)
    {
        ExtractDependenciesRecursive(dependency, composerCommandResults, dependencyResolutionService, extractedDependencies);
    }

    private static ResolvedDependencyV2? ExtractDependenciesRecursive(ComposerDependency dependency,
        ComposerCommandResults composerCommandResults,
        IDependencyResolutionService dependencyResolutionService,
        IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies,
        bool isDirect = true)
    {
        // A tree entry missing from the installed list is dropped along with its whole subtree,
        // and the caller gets null.
        if (composerCommandResults.AllDependencies.All(x => x.Name != dependency.Name)) return null;
        
        var installedDependency = composerCommandResults.AllDependencies.First(x => x.Name == dependency.Name);
        // A package absent from the no-dev list counts as development: with a tree root a/a whose
        // child b/b appears only in the full list, a/a becomes direct production and b/b indirect
        // development.
        var isDevelopment = composerCommandResults.ProdDependencies.FirstOrDefault(x => x.Name == dependency.Name) == null;
        // Each node gets a new Guid; only the top-level call keeps the default isDirect of true,
        // and every recursive call passes false.
        var composerDependency = CreateDependency(Guid.NewGuid(), dependency.Name, installedDependency.Version, isDirect, isDevelopment);

        var children = new List<ResolvedDependencyV2>();
        foreach (var childDependency in dependency.Dependencies)
        {
            var packageReference = composerCommandResults.AllDependencies.FirstOrDefault(x => x.Name == childDependency.Name);
            if (packageReference != null)
            {
                // The child's id is recorded on the parent even when the recursive call below
                // returns null for a repeated leaf, and in that case no link is added through
                // AddChildren.
                composerDependency.Children.Add(new ChildDependencyId(childDependency.Name,
                    packageReference.Version));
                var childDepencency = ExtractDependenciesRecursive(childDependency, composerCommandResults,
                    dependencyResolutionService, extractedDependencies, false);
                if (childDepencency != null)
                {
                    children.Add(childDepencency);
                }
            }
        }

        // Only repeats that have no children in this tree node are skipped; a repeated package
        // with children is added again and its dictionary entry is replaced.
        if (extractedDependencies.ContainsKey(composerDependency.Id) &&
            dependency.Dependencies.None())
        {
            return null;
        }

        // Children were added during the recursion above, so the parent is added after them and
        // the parent-child links come last.
        dependencyResolutionService.AddDependency(composerDependency);
        extractedDependencies[composerDependency.Id] = composerDependency;

        AddChildren(dependencyResolutionService, composerDependency, children);

        return composerDependency;
    }

    private static void AddChildren(IDependencyResolutionService dependencyResolutionService,
        ResolvedDependencyV2 parent, IEnumerable<ResolvedDependencyV2> children)
    {
        foreach (var child in children)
        {
            dependencyResolutionService.AddChildDependency(parent, child);
        }
    }
    
    private static ResolvedDependencyV2 CreateDependency(Guid nodeId, string name, string version,
        bool isDirect, bool isDevelopment)
    {
        return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.COMPOSER);
    }
}

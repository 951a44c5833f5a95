/*
 * Declares the steps of one manifest's resolution: resetting it, adding dependencies, child links
 * and potential private packages, marking entries direct or non-dev, setting the file, module
 * type, status and message, and ending with a DependencyResolutionResult.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

/// <summary>
/// Collects the dependency tree of one manifest while a resolver reads it, and ends in its result.
/// </summary>
public interface IDependencyResolutionService
{
    void ResetDependencyResolution();
    /// <summary>
    /// The predicate is given a ResolvedDependency, not the ResolvedDependencyV2 that AddDependency
    /// takes.
    /// </summary>
    void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency);
    void MarkDependencyAsNonDev(string name, string version);
    bool HasDependencies();
    Guid AddDependency(ResolvedDependencyV2 dependency);
    /// <summary>
    /// Both lists default to null, so a caller may pass production packages, dev packages or both.
    /// </summary>
    void AddPotentialPrivatePackage(IEnumerable<Package> potentialPrivateProd = null, IEnumerable<Package> potentialPrivateDev = null);
    void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency);
    bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency);
    DependencyResolverStatus GetDependencyResolverStatus();
    void SetPackageManagerFile(string packageManagerFile);
    void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
    void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus);
    void SetMessage(string message);
    DependencyResolutionResult EndDependencyResolution(IEnumerable<ResolvedDependencyId> dependencies = null, IEnumerable<ResolvedDependencyId> devDependencies = null);
}

/*
 * Maven resolution result with an optional resolution service; its dependency count comes from
 * that service when one is set, else from the inherited Dependencies.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenDependencyServiceResolutionResult : DependencyServiceResolutionResult<ResolvedDependency>
{
	public IDependencyResolutionService? DependencyResolutionService
	{
		get; init;
	}

	public int GetDependencyCount()
	{
		IDependencyResolutionService? dependencyResolutionService = this.DependencyResolutionService;
		// Each call with a service set calls EndDependencyResolution and counts its result,
		// ignoring Dependencies.
		return dependencyResolutionService == null ? this.Dependencies.Count : dependencyResolutionService.EndDependencyResolution().GetDependenciesCount();
	}
}

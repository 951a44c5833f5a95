/*
 * Wraps a package manager's dependency resolution results with a flag for a run that had nothing
 * to do.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.Models;

[ExcludeFromCodeCoverage]
public sealed class PackageManagerResolutionResults(
	IEnumerable<DependencyResolutionResult> dependencyResolutionResult = null,
	bool                                    hadNothingToDo             = false)
{
	public bool HadNothingToDo { get; } = hadNothingToDo;

	/// <summary>
	/// Null when the constructor got no sequence, since the parameter defaults to null; check
	/// before enumerating.
	/// </summary>
	public IEnumerable<DependencyResolutionResult> DependencyResolutionResult { get; } =
		dependencyResolutionResult;
}

/*
 * Carries the dependencies a resolver found for one manifest, with a flag marking an incomplete
 * result, and lets callers split it by positional deconstruction into two or three values.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public class DependencyServiceResolutionResult<TDependency> : IManifestFileResolveParams
{
	/// <summary>
	/// Starts as an empty immutable list, so reading Dependencies without assigning it gives no
	/// items rather than null.
	/// </summary>
	public IReadOnlyCollection<TDependency> Dependencies { get; set; } = ImmutableList<TDependency>.Empty;
	public bool IsPartialResult { get; set; }
	public string ManifestFileRelativePath { get; set; }

	public void Deconstruct(out IReadOnlyCollection<TDependency> dependencies, out bool isPartialResult)
	{
		dependencies     = Dependencies;
		isPartialResult  = IsPartialResult;
	}

	public void Deconstruct(
		out IReadOnlyCollection<TDependency> dependencies,
		out bool                              isPartialResult,
		out string                            manifestFileRelativePath)
	{
		dependencies             = Dependencies;
		isPartialResult          = IsPartialResult;
		manifestFileRelativePath = ManifestFileRelativePath;
	}
}

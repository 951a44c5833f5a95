/*
 * Describes how to resolve a manifest: its dependency type, a resolver name, and whether it is an
 * additional file (false by default).
 */
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public class ResolveOptions(
	DependencyType dependencyType,
	string         dependencyResolver,
	bool           isAdditionalFile = false)
{
	public string DependencyResolver { get; } = dependencyResolver;
	public DependencyType DependencyType { get; } = dependencyType;
	public bool IsAdditionalFile { get; } = isAdditionalFile;
}

/*
 * Holds the path of one manifest file, its resolve options and whether it is ignored, all
 * read-only after construction.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public sealed class ManifestResolvingConfiguration(
	string manifestFileRelativePath,
	ResolveOptions resolveOptions,
	bool isIgnored) : IManifestFileResolveParams
{
	public string ManifestFileRelativePath { get; } = manifestFileRelativePath;
	public ResolveOptions ResolveOptions { get; } = resolveOptions;
	public bool IsIgnored { get; } = isIgnored;
}

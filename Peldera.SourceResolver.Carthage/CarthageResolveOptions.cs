/*
 * Carries per-file Carthage settings: the manifest path, whether the file is a Cartfile.private,
 * and whether resolution is skipped in favour of a sibling Cartfile.resolved.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Carthage;

public class CarthageResolveOptions(string manifestFile, bool isPrivate, bool fileShouldNotBeResolved = false)
    : ResolveOptions(DependencyType.Carthage, nameof(CarthageDependencyResolver))
{
    public string ManifestFile { get; } = manifestFile;
    public bool IsPrivate { get; } = isPrivate;
    public bool FileShouldNotBeResolved { get; } = fileShouldNotBeResolved;
}

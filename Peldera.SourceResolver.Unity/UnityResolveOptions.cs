/*
 * Per-manifest settings the analyzer builds and the resolver reads: the manifest path, an optional
 * lock path with a flag saying whether it exists, and package.json paths that are filled only when
 * there is no lock file.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Unity;

public sealed class UnityResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    public string? LockFile { get; }
    public bool HasLockFile { get; }
    public IEnumerable<string> TransitiveManifestPaths { get; }

    public UnityResolveOptions(string manifestFile, string? lockFile = null, bool hasLockFile = false, 
        IEnumerable<string>? transitiveManifestPaths = null)
        : base(DependencyType.Unity, nameof(UnityDependencyResolver), false)
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        HasLockFile = hasLockFile;
        // Null becomes an empty list so the resolver can iterate without a null check.
        TransitiveManifestPaths = transitiveManifestPaths ?? new List<string>();
    }
}

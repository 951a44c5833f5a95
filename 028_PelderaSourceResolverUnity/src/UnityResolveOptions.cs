using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Unity;

/// <summary> Immutable Unity resolve options describing manifest/lock files and transitive manifests. </summary>
public sealed class UnityResolveOptions : ResolveOptions
{
    /// <summary> Gets the path to the manifest.json file. </summary>
    public string ManifestFile { get; }

    /// <summary> Gets the path to the packages-lock.json file. </summary>
    public string? LockFile { get; }

    /// <summary> Gets a value indicating whether a lock file is present. </summary>
    public bool HasLockFile { get; }

    /// <summary> Gets transitive manifest paths (package.json) to scan. </summary>
    public IEnumerable<string> TransitiveManifestPaths { get; }

    /// <summary> Initializes a new instance of the <see cref="UnityResolveOptions"/> class. </summary>
    public UnityResolveOptions(string manifestFile, string? lockFile = null, bool hasLockFile = false,
        IEnumerable<string>? transitiveManifestPaths = null)
        : base(DependencyType.UnityPackages, nameof(UnityDependencyResolver))
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        HasLockFile = hasLockFile;
        TransitiveManifestPaths = transitiveManifestPaths ?? new List<string>();
    }
}

/*
 * Options for one CocoaPods project: the Podfile's full path and its lock file path, which is
 * empty when none exists; the base constructor fixes the type and the resolver name.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }

    public string LockFile { get; }

    public CocoaPodsResolveOptions(
        string manifestFile,
        string lockFile)
        : base(DependencyType.CocoaPodsPodspec, nameof(CocoaPodsDependencyResolver))
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
    }
}

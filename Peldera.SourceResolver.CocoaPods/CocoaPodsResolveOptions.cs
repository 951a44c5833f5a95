/*
 * Options for one Podfile: its full path and the full path of a neighbouring Podfile.lock, or an
 * empty string so the resolver generates one.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsResolveOptions : ResolveOptions
{
    public CocoaPodsResolveOptions(string manifestFile, string lockFile) : base(DependencyType.CocoaPods, "CocoaPodsDependencyResolver")
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
    }

    public string ManifestFile { get; }
    public string LockFile { get; }
}

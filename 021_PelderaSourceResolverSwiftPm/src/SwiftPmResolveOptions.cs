/*
 * Carries, for each manifest, the manifest path, the optional lock-file path and the ignore flag
 * that makes SwiftDependencyResolver skip it; the resolver name given to the base matches the
 * resolver's named registration.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.SwiftPm;

public sealed class SwiftPmResolveOptions : ResolveOptions
{
    public SwiftPmResolveOptions(string manifestFile, string lockFile = null, bool shouldBeIgnored = false) 
        : base(DependencyType.SwiftPm, nameof(SwiftDependencyResolver))
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        ShouldBeIgnored = shouldBeIgnored;
    }

    public string ManifestFile { get; }
    public string LockFile { get; }

    public bool ShouldBeIgnored { get; }
}

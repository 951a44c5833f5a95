/*
 * Carries the full manifest path and lock file path for one entry, tagged CocoaPods and naming the
 * resolver registered under that name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.CocoaPods
{
    public sealed class CocoaPodsResolveOptions : ResolveOptions
    {
        public string ManifestFile { get; }
        /// <summary>
        /// Empty when no Podfile.lock sits beside the manifest; the resolver then runs pod install.
        /// </summary>
        public string LockFile { get; }

        public CocoaPodsResolveOptions(string manifestFile, string lockFile) : base(DependencyType.CocoaPods, nameof(CocoaPodsDependencyResolver))
        {
            ManifestFile = manifestFile;
            LockFile = lockFile;
        }
    }
}

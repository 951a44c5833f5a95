/*
 * Options for one Poetry file, with the base fixed to the Poetry dependency type and the
 * resolver's class name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Poetry
{
    public sealed class PoetryResolveOptions : ResolveOptions
    {
        public string ManifestFile { get; }
        public string LockFile { get; }
        public bool FileShouldNotBeResolved { get; }

        /// <summary>
        /// A null lockFile means no poetry.lock sits beside the manifest, which makes PoetryService
        /// run an install first.
        /// </summary>
        public PoetryResolveOptions(string manifestFile, string lockFile = null, bool fileShouldNotBeResolved = false)
            : base(DependencyType.Poetry, nameof(PoetryDependencyResolver))
        {
            ManifestFile = manifestFile;
            LockFile = lockFile;
            FileShouldNotBeResolved = fileShouldNotBeResolved;
        }
    }
}

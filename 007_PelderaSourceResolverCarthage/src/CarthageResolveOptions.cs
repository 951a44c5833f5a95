/*
 * Carries per-file Carthage settings from the analyzer to the resolver: the manifest path, whether
 * the file is a Cartfile.private, and whether resolution should be skipped. The base always
 * records the Carthage dependency type and the resolver's class name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Carthage
{
    public class CarthageResolveOptions : ResolveOptions
    {
        public string? ManifestFile { get; }

        public bool IsPrivate { get; }

        public bool FileShouldNotBeResolved { get; }

        public CarthageResolveOptions(string? manifestFile, bool isPrivate, bool fileShouldNotBeResolved = false)
            : base(DependencyType.Carthage, nameof(CarthageDependencyResolver))
        {
            ManifestFile = manifestFile;
            IsPrivate = isPrivate;
            FileShouldNotBeResolved = fileShouldNotBeResolved;
        }
    }
}

/*
 * Immutable per-manifest settings: the relative path, the resolve options and an ignore flag.
 * Nothing is validated, so either reference argument may be null.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models {
    public sealed class ManifestResolvingConfiguration : IManifestFileResolveParams {
        public ManifestResolvingConfiguration(
            string manifestFileRelativePath,
            ResolveOptions resolveOptions,
            bool isIgnored) {
            ManifestFileRelativePath = manifestFileRelativePath;
            ResolveOptions = resolveOptions;
            IsIgnored = isIgnored;
        }

        public string ManifestFileRelativePath { get; }
        public ResolveOptions ResolveOptions { get; }
        public bool IsIgnored { get; }
    }
}

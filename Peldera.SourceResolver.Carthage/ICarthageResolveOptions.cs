/*
 * Supplies the three manifest file paths that Carthage resolving is configured with.
 */
namespace Peldera.SourceResolver.Carthage
{
    public interface ICarthageResolveOptions
    {
        string ManifestFile{ get; }
        string PrivateManifestFile{ get; }
        string ResolvedManifestFile{ get; }
    }
}

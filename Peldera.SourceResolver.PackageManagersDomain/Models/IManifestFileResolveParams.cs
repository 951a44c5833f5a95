/*
 * Gives access to the relative path of a manifest file.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public interface IManifestFileResolveParams
{
    string ManifestFileRelativePath { get; }
}

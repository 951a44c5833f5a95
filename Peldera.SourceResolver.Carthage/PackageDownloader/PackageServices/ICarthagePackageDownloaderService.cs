/*
 * Contract for finding a Carthage package's release version and reading the manifests of the
 * revision it resolves to.
 */
using Peldera.SourceResolver.Carthage.DTO;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;

public interface ICarthagePackageDownloaderService
{
    Task<string> GetReleaseVersion(CarthagePackage package);
    Task<IEnumerable<CarthageManifestFile>> CollectInformationFromPackageReference(CarthagePackage package, string projectPath);
}

/*
 * Looks up the download URL of one version in a binary package list; the result may be null.
 */
namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;

public interface ICarthageBinaryPackageService
{
    Task<string?> GetUrlForVersion(string binaryPackageListUrl, string version);
}

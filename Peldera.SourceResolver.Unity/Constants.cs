/*
 * File names the Unity analyzer and client use to find manifests, lock files and package
 * manifests.
 */
namespace Peldera.SourceResolver.Unity;

public static class Constants
{
    public const string ManifestFileName = "manifest.json";
    public const string LockFileName = "packages-lock.json";
    public const string PackagesFolder = "packages";
    public const string TransitiveManifestFileName = "package.json";
}

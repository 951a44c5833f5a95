namespace Peldera.SourceResolver.Unity;

/// <summary> Constants used by the Unity dependency resolution engine. </summary>
public static class Constants
{
    /// <summary> Well-known file names. </summary>
    public const string ManifestFileName = "manifest.json";
    public const string LockFileName = "packages-lock.json";

    /// <summary> Well-known directory names. </summary>
    public const string PackagesFolder = "packages";
    public const string TransitiveManifestFileName = "package.json";
}

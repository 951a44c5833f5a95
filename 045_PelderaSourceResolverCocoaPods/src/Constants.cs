/*
 * File names matched during discovery, ignoring case, and used to build paths.
 */
namespace Peldera.SourceResolver.CocoaPods;

public static class Constants
{
    public const string ManifestFileName = "Podfile";
    public const string LockFileName = "Podfile.lock";
}

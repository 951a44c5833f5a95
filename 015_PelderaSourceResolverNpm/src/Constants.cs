/*
 * Holds npm-related file names and the config-query argument text as compile-time constants shared
 * across the resolver.
 */
namespace Peldera.SourceResolver.Npm;

public static class Constants
{
    public const string ManifestFileName = "package.json";
    public const string ConfigurationFileName = ".npmrc";
    public const string LockFileName = "package-lock.json";
    public const string ShrinkwrapFileName = "npm-shrinkwrap.json";
    public const string CheckPackageLockConfigValue = "config get package-lock";
}

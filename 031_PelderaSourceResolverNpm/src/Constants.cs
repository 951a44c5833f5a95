/*
 * Fixed npm file names: the manifest, the configuration file, the lock file and the shrinkwrap
 * file.
 */
namespace Peldera.SourceResolver.Npm;

public static class Constants
{
    public const string ManifestFileName = "package.json";
    public const string ConfigurationFileName = ".npmrc";
    public const string LockFileName = "package-lock.json";
    public const string ShrinkwrapFileName = "npm-shrinkwrap.json";
}

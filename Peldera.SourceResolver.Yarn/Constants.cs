/*
 * Names of the manifest, lockfile and both configuration file forms that Yarn projects use.
 */
namespace Peldera.SourceResolver.Yarn;

public static class Constants
{
    public const string ManifestFileName = "package.json";
    public const string LockFileName = "yarn.lock";
    public const string ConfigurationFileName = ".yarnrc";
    public const string ConfigurationFileNameYml = ".yarnrc.yml";
}

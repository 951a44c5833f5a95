/*
 * Holds the file names of the JavaScript manifest, the lock and shrinkwrap files, yarn.lock and
 * the Lerna configuration as compile-time constants.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.ManifestFileConfiguration;

public static class PackagesConstants
{
    public const string PackageJson = "package.json";
    public const string PackageLockJson = "package-lock.json";
    public const string NpmShrinkwrapJson = "npm-shrinkwrap.json";
    public const string YarnLock = "yarn.lock";
    public const string LernaConfigFileName = "lerna.json";
}

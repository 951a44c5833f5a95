/*
 * Holds the Composer manifest and lock file names, the install and update argument strings, and
 * the lock-file error text that triggers the update retry.
 */
namespace Peldera.SourceResolver.Composer;

public static class Constants
{
    public const string ManifestFileName = "composer.json";
    public const string LockFileName = "composer.lock";
    
    public const string ComposerCommandToInstallAll= "install --no-scripts --no-autoloader --ignore-platform-reqs -n";
    public const string ComposerCommandToUpdateAll = "update --no-scripts --ignore-platform-reqs -n";
    /// <summary>
    /// ComposerFallbackService uses this text as a regular expression pattern, so each dot in it
    /// matches any character.
    /// </summary>
    public const string LockFileOutdatedError = "The lock file is not up to date with the latest changes in composer.json. You may be getting outdated dependencies.";
}

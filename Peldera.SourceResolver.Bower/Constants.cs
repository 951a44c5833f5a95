/*
 * Fixed file names for the Bower manifest and its configuration file.
 */
namespace Peldera.SourceResolver.Bower;

public static class Constants
{
    public const string ManifestFileName = "bower.json";
    public const string ConfigurationFileName = ".bowerrc";
}

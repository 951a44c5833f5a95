/*
 * Fixed file names for the Maven manifest, the settings file and the tree output.
 */
namespace Peldera.SourceResolver.Maven;

internal static class Constants
{
    public const string ManifestFileName = "pom.xml";

    public const string ConfigurationFileName = "settings.xml";

    public const string MavenDependencyTreeOutputFile = "dependency_tree.txt";
}

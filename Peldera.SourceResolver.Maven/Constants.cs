/*
 * Shared names for Maven resolution: the manifest and settings file names, the dependency tree
 * output file, and the Java and Maven labels reported in environment info.
 */
namespace Peldera.SourceResolver.Maven
{
    internal static class Constants
    {
        public const string ManifestFileName = "pom.xml";
        public const string ConfigurationFileName = "settings.xml";
        public const string MavenDependencyTreeOutputFile = "dependency_tree.txt";
        
        public const string Tool = "Java";
        public const string PackageManager = "Maven";
        public const string Info = "Maven package manager";
    }
}

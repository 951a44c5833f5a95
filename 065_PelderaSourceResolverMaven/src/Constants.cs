namespace Peldera.SourceResolver.Maven
{
    /// <summary>
    /// Contains constant values used throughout the Maven package resolver.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The standard name of Maven manifest files.
        /// </summary>
        public const string ManifestFileName = "pom.xml";

        /// <summary>
        /// The standard name of Maven configuration files.
        /// </summary>
        public const string ConfigurationFileName = "settings.xml";

        /// <summary>
        /// The name of the Maven dependency tree output file.
        /// </summary>
        public const string MavenDependencyTreeOutputFile = "dependency_tree.txt";

        /// <summary>
        /// The programming language associated with Maven packages.
        /// </summary>
        public const string Language = "Java";

        /// <summary>
        /// The name of the package manager for Maven.
        /// </summary>
        public const string PackageManager = "Maven";
    }
}

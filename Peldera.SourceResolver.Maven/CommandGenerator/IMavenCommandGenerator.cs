namespace Peldera.SourceResolver.Maven.CommandGenerator
{
    /// <summary>
    /// Defines methods for generating Maven commands.
    /// </summary>
    internal interface IMavenCommandGenerator
    {
        /// <summary>
        /// Builds the command-line arguments for Maven.
        /// </summary>
        /// <param name="configFilePath">Path to the Maven settings file.</param>
        /// <param name="additionalArguments">Additional arguments for Maven commands.</param>
        /// <returns>A formatted string of command-line arguments.</returns>
        string BuildArgs(string configFilePath, string additionalArguments);

        /// <summary>
        /// Constructs command-line arguments for the resolve-dependencies-native-api goal.
        /// </summary>
        /// <param name="relativeFilePath">Path to the POM file to resolve.</param>
        /// <param name="localRepositoryFolder">Maven local repository folder path.</param>
        /// <param name="outputFilePath">Output file path for the dependency tree.</param>
        /// <param name="ignorePrivateRepos">Whether private repositories should be ignored during resolution.</param>
        /// <returns>A formatted string of arguments for the resolve-dependencies-native-api goal.</returns>
        string BuildResolveDependenciesNativeApiArgs(string relativeFilePath, string localRepositoryFolder, string outputFilePath, bool ignorePrivateRepos);

        /// <summary>
        /// Constructs command-line arguments for the resolve-repositories-native-api goal.
        /// </summary>
        /// <param name="relativeFilePath">Path to the POM file to resolve repositories from.</param>
        /// <param name="localRepositoryFolder">Maven local repository folder path.</param>
        /// <param name="outputFilePath">Output file path for the repository data.</param>
        /// <returns>A formatted string of arguments for the resolve-repositories-native-api goal.</returns>
        string BuildResolveRepositoriesNativeApiArgs(string relativeFilePath, string localRepositoryFolder, string outputFilePath);
    }
}

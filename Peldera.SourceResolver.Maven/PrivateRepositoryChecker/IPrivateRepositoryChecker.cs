using System.Threading.Tasks;

namespace Peldera.SourceResolver.Maven.PrivateRepositoryChecker
{
    /// <summary>
    /// Defines methods for checking the presence of private repositories.
    /// </summary>
    public interface IPrivateRepositoryChecker
    {
        /// <summary>
        /// Checks if there are any private repositories defined in the manifest.
        /// </summary>
        /// <param name="workingDirectory">The repository directory.</param>
        /// <param name="relativeFilePath">The relative path to the pom.xml file.</param>
        /// <returns>True if private repositories are defined, otherwise false.</returns>
        Task<bool> HasPrivateRepositories(string workingDirectory, string relativeFilePath);
    }
}

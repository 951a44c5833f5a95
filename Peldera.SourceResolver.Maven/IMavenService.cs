using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Maven
{
    /// <summary>
    /// Defines methods for Maven package management operations.
    /// </summary>
    internal interface IMavenService
    {
        /// <summary>
        /// Attempt to resolve the dependency tree and the raw dependency tree.
        /// </summary>
        /// <param name="dependencyResolutionService">
        /// New dependency resolution service to accumulate the results
        /// </param>
        /// <param name="options">Maven resolve options.</param>
        /// <param name="workingDirectory">The working directory for resolution.</param>
        /// <param name="relativeFilePath">The relative path to the manifest file.</param>
        /// <param name="pathSettingsFile">The path to the settings.xml file to process</param>
        Task<bool> TryResolveDependencies(IDependencyResolutionService dependencyResolutionService,
            MavenResolveOptions options, string workingDirectory, string relativeFilePath,
            string pathSettingsFile);
    }
}

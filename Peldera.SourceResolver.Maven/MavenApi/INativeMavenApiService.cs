/*
 * Declares one asynchronous operation that passes Maven resolution results for a single manifest
 * to a dependency resolution service supplied by the caller.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Maven.MavenApi
{
    public interface INativeMavenApiService
    {
        /// <summary>
        /// The Task carries no value, so results reach the caller only through the service; when
        /// omitted, private repositories are not ignored and the module type is Package.
        /// </summary>
        Task TryResolvePartialResults(
            IDependencyResolutionService dependencyResolutionService,
            string baseDirectory,
            string manifestRelativePath,
            bool ignorePrivateRepos = false,
            ResolvingModuleType resolvingModuleType = ResolvingModuleType.Package);
    }
}

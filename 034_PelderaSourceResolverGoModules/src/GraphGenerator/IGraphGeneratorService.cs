/*
 * Contract for producing a Go module dependency graph as text, either from the manifest as written
 * or through the fallback that rewrites and reinstalls its requirements.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
    public interface IGraphGeneratorService
    {
        Task<GraphGenerationResult> GenerateDependenciesGraph(
            IScanMetadataCollectionScope scope,
            string baseDirectory,
            string relativeFilePath,
            GoModulesResolveOptions resolveOptions);
        
        Task<GraphGenerationResult> GenerateDependenciesGraphFallback(
            IScanMetadataCollectionScope scope,
            string baseDirectory,
            string relativeFilePath);
    }
}

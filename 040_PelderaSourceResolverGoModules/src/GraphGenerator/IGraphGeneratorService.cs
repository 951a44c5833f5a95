/*
 * Contract for getting "go mod graph" output for the manifest at baseDirectory plus
 * relativeFilePath. The direct route can take a lock file option; the fallback route reinstalls
 * requirements first.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;

namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public interface IGraphGeneratorService
{
    Task<GraphGenerationResult> GenerateDependenciesGraph(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath, GoModulesResolveOptions resolveOptions);
    Task<GraphGenerationResult> GenerateDependenciesGraphFallback(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath);
}

/*
 * Contract for producing Go graph text, either directly with resolve options or through the
 * manifest-rewriting fallback.
 */
namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public interface IGraphGeneratorService
{
    Task<GraphGenerationResult> GenerateDependenciesGraph(string baseDirectory, string relativeFilePath, GoModulesResolveOptions resolveOptions);

    Task<GraphGenerationResult> GenerateDependenciesGraphFallback(string baseDirectory, string relativeFilePath);
}

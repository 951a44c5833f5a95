/*
 * Declares an asynchronous contract that builds a GraphGenerationResult for a file given as a base
 * directory plus a relative path, with a second entry point that needs no resolve options.
 */
namespace Peldera.SourceResolver.GoModules.GraphGenerator;

using Peldera.SourceResolver.GoModules.GraphParser;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public interface IGraphGeneratorService {
  Task<GraphGenerationResult> GenerateDependenciesGraph(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath, GoModulesResolveOptions resolveOptions);

  /// <summary>
  /// Takes the same scope and file location as the method above and returns the same result type,
  /// but has no resolve options parameter.
  /// </summary>
  Task<GraphGenerationResult> GenerateDependenciesGraphFallback(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath);
}

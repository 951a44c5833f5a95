using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules.GraphParser;

/// <summary>
/// Contract for parsing "go mod graph" text into the given dependency resolution service.
/// </summary>
public interface IGraphParserService
{
    void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph);
}

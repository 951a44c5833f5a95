/*
 * Declares one operation that takes a dependency resolution service and graph text to parse into
 * it.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules.GraphParser;

public interface IGraphParserService
{
    void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph);
}

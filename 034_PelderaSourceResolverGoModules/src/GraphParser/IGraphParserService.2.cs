/*
 * Declares a synchronous step that takes a whole graph as one string, together with a dependency
 * resolution service, and returns nothing.
 */
namespace Peldera.SourceResolver.GoModules.GraphParser;

using Infrastructure;
using Infrastructure.Diagnostics;
using PackageManagersDomain;
using PackageManagersDomain.NewTreeBuilder;

public interface IGraphParserService {
  void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph);
}

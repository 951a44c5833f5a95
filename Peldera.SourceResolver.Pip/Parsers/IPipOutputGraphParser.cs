/*
 * Takes pip graph output text along with direct dependency names and potentially private packages.
 * It returns nothing, and its only target is the resolution service it is given.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.Parsers;

public interface IPipOutputGraphParser
{
    void Parse(IDependencyResolutionService dependencyResolutionService, ISet<string> directDependencies, IEnumerable<Package> potentialPrivate, string outputGraph);
}

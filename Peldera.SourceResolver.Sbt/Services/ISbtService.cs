/*
 * Contract for resolving an sbt project's dependencies from a build file path into parsed
 * dependency-row results.
 */
namespace Peldera.SourceResolver.Sbt.Services;

using PackageManagersDomain.Models;
using PackageManagersDomain.Models.DependenciesScan;
using Sbt.Models;

public interface ISbtService
{
    Task<IEnumerable<DependencyServiceResolutionResult<SbtTextTreeRow>>> ResolveDependencies(
        string fullFilePath);
}

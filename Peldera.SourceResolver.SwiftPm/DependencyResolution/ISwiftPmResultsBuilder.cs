/*
 * Contract for producing SwiftPm dependency resolution results, one per manifest path. Two methods
 * parse input: command output, or a lock file read from disk. The other three produce fixed
 * outcomes: not to be resolved, failed, and Swift unavailable.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public interface ISwiftPmResultsBuilder
    {
        DependencyResolutionResult GetShouldNotBeResolvedResult(string manifestFileRelativePath);
        DependencyResolutionResult GetFailedResult(string manifestFileRelativePath, string errorMessage);
        DependencyResolutionResult GetSwiftPmNotAvailableResult(string manifestFileRelativePath, string errorMessage);
        DependencyResolutionResult GetResolutionResults(string manifestFileRelativePath, string commandOutput);
        DependencyResolutionResult GetPackageResolvedResults(string baseDirectory, string manifestFileRelativePath);
    }
}

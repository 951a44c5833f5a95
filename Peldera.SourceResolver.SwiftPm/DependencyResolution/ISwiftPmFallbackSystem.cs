/*
 * Contract for building a dependency resolution result for a manifest from its lock file, without
 * running Swift.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public interface ISwiftPmFallbackSystem
    {
        Task<DependencyResolutionResult> GetResolutionResults(string relativeFilePath);
    }
}

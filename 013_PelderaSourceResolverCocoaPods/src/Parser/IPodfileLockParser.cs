using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.CocoaPods.Parser
{
    /// <summary>
    /// Parses the CocoaPods Podfile.lock
    /// </summary>
    public interface IPodfileLockParser
    {
        /// <summary>
        /// Parses the CocoaPods Podfile.lock content into resolved dependencies
        /// </summary>
        IDictionary<string, ResolvedDependencyV2>? ParsePodfileLock(string fileContent);
    }
}

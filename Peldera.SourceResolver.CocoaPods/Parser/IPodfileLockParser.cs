/*
 * Turns Podfile.lock text into resolved dependencies keyed by string.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.CocoaPods.Parser;

public interface IPodfileLockParser
{
    IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent);
}

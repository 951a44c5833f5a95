/*
 * Gradle text-tree row whose Parse turns raw command output into a resolution result; optional
 * scope lists, null by default, steer exclusion, inclusion, and dev or plugin classification.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Gradle.Models;

public interface IGradleTextTreeRow : ITextTreeRow
{
    DependencyServiceResolutionResult<IGradleTextTreeRow> Parse(string rawOutput,
        ICollection<string> excludedScopes = null,
        ICollection<string> includedScopes = null,
        ICollection<string> devDependenciesScopes = null,
        ICollection<string> pluginDependenciesScopes = null);
}

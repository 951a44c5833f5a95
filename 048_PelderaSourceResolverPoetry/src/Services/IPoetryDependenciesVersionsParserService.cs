/*
 * Contract that parses one whole block of dependency-version text into a dictionary.
 */
namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryDependenciesVersionsParserService
{
    // <dependencyName, dependencyVersion>
    IDictionary<string, string> ParseDependenciesVersions(string dependenciesVersions);
}

/*
 * Contract for turning a flat package listing into a name-to-version map.
 */
namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryDependenciesVersionsParserService
{
    IDictionary<string, string> ParseDependenciesVersions(string dependenciesVersions);
}

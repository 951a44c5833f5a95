/*
 * Contract for dropping dependencies that use undefined variables, and for cleaning brackets in
 * file text.
 */
namespace Peldera.SourceResolver.Gradle.Fallback.Templates;

public interface IDependenciesCleaner
{
	IEnumerable<string> RemoveDependenciesWithUndefinedVariables(IEnumerable<string> dependencies, IDictionary<string, string> variables,
		string prefix = "    ");

	string CleanBrackets(string fileContent);
}

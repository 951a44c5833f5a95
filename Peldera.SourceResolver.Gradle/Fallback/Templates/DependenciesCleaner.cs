/*
 * Two text passes over Gradle content. The first strips braces from `${name}` references. The
 * second drops dependency lines whose first `$` reference names an undefined variable; when such a
 * line opens a block, every line up to the matching closing brace is dropped with it.
 */
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates;

public sealed class DependenciesCleaner : IDependenciesCleaner
{
    /// <summary>
    /// Captures the name after `$` or `${`, lazily up to the first quote or closing brace; for
    /// `"a:b:$ver"` the name is "ver".
    /// </summary>
    private const string DependencyVariablePattern = @"\$\{?(?<var>(.*?)+)['\""\}]";
    /// <summary>
    /// Matches a full `${...}` reference; RemoveBrackets then removes every brace in the match, so
    /// `${ver}` becomes `$ver`.
    /// </summary>
    private const string DependencyVariableWithBracketsPattern = @"\$\{(?<var>(.*?)+)\}";

    /// <summary>
    /// Exclusion ends only at a line equal to prefix plus "}", which is the closing line
    /// ExtractDependencies writes at the opener's indentation. Lines without '$' are always kept.
    /// </summary>
    public IEnumerable<string> RemoveDependenciesWithUndefinedVariables(IEnumerable<string> dependencies,
                                                                        IDictionary<string, string> variables, string prefix = "    ")
    {
        bool isExcluding = false;
        List<string> innerDependencies = new();

        foreach (string dependency in dependencies)
        {
            if (isExcluding && dependency.Equals(prefix + "}"))
            {
                isExcluding = false;
            }
            else if (!isExcluding)
            {
                if (dependency.Contains('$'))
                {
                    Group variableMatch = Regex.Match(dependency, DependencyVariablePattern).Groups["var"];
                    
                    string reqVariableName = variableMatch.Success ? variableMatch.Value : string.Empty;
                    
                    if (!variables.ContainsKey(reqVariableName))
                    {
                        if (dependency.Trim().EndsWith('{'))
                        {
                            isExcluding = true;
                        }
                        
                        continue;
                    }
                }

                innerDependencies.Add(dependency);
            }
        }

        if (innerDependencies.Count <= 0)
        {
            return innerDependencies;
        }
        
        int last = innerDependencies.Count - 1;
        // Removes commas at either end of the last kept line.
        innerDependencies[last] = innerDependencies[last].Trim(',');

        return innerDependencies;
    }

    public string CleanBrackets(string fileContent)
    {
        return Regex.Replace(fileContent,
                             DependencyVariableWithBracketsPattern,
                             m => RemoveBrackets(m.Value));
    }

    private static string RemoveBrackets(string text)
    {
        char[] bracketSymbols = new[] { '{', '}' };

        foreach (char symbol in bracketSymbols)
        {
            text = text.Replace(symbol.ToString(), string.Empty);
        }

        return text;
    }
}

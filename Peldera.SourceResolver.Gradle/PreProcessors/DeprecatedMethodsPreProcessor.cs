/*
 * Rewrites the legacy Gradle task form "<< { body }" into "{ doLast{body}}". A .NET
 * balancing-group regex matches nested braces inside the body as one unit. Null or empty text, and
 * text with no match, are returned unchanged.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;

namespace Peldera.SourceResolver.Gradle.PreProcessors;

public sealed class DeprecatedMethodsPreProcessor : IPreProcessor
{
    private readonly Regex _preprocessorRegexTask;

    /// <summary>
    /// Each { pushes onto group n and each } pops it. The (?(n)(?!)) test fails the match while any
    /// brace is still open, so the final } is the one that closes the first {.
    /// </summary>
    private const string Pattern =
        @"<<\s*\{(?<inner>(?>[^{}]+|\{(?<n>)|}(?<-n>))*(?(n)(?!)))}";

    public DeprecatedMethodsPreProcessor()
    {
        this._preprocessorRegexTask = new(Pattern, RegexOptions.Multiline | RegexOptions.Compiled);
    }

    public string PreProcess(string fileContent)
    {
        if (fileContent.IsNullOrEmpty())
        {
            return fileContent;
        }

        if (!_preprocessorRegexTask.IsMatch(fileContent))
        {
            return fileContent;
        }

        fileContent = this._preprocessorRegexTask.Replace(fileContent, "{ doLast{${inner}}}");

        return fileContent;
    }
}

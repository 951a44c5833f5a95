/*
 * Turns comma-separated wildcard file patterns into case-insensitive, anchored regexes and tests
 * paths against them. Each path is checked first in full, then by its file name alone. Patterns
 * from another instance can be appended to the same list.
 */
using System.Text.RegularExpressions;

using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public sealed class ScanFilePattern
{
    private const string PatternSeparator = ",";

    public List<Regex> Patterns { get; }

    public ScanFilePattern()
    {
        Patterns = new List<Regex>();
    }

    public ScanFilePattern(string? filePatterns)
    {
        Ensure.NotNull(nameof(filePatterns), filePatterns);

        Patterns = ParseInputPatterns(filePatterns);
    }

    public ScanFilePattern(params string[] filePatterns)
    {
        Ensure.NotNull(nameof(filePatterns), filePatterns);

        Patterns = ParseInputPatterns(string.Join(PatternSeparator, filePatterns));
    }

    public void AppendPatterns(ScanFilePattern scanFilePattern)
    {
        Ensure.NotNull(nameof(scanFilePattern), scanFilePattern);

        Patterns.AddRange(scanFilePattern.Patterns);
    }

    /// <summary>
    /// Example: the pattern test?.cs fails against src/test1.cs because of the directory part, but
    /// the file name test1.cs then matches.
    /// </summary>
    public bool IsMatchingAnyPattern(string fullFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(fullFilePath), fullFilePath);

        if (Patterns.Any(pattern => pattern.IsMatch(fullFilePath)))
        {
            return true;
        }

        var filename = Path.GetFileName(fullFilePath);
        if (Patterns.Any(pattern => pattern.IsMatch(filename)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Escapes the trimmed text, then turns escaped * into .* and ? into one character, so *.TXT
    /// becomes ^.*\.TXT$ and matches a.txt.
    /// </summary>
    private static Regex ConvertFilePatternToRegex(string filePattern)
    {
        var pattern = "^" + Regex.Escape(filePattern.Trim())
                                 .Replace("\\*", ".*")
                                 .Replace("\\?", ".") + "$";

        return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    private static List<Regex> ParseInputPatterns(string filePatterns)
    {
        return !filePatterns.IsNullOrWhitespace()
            ? filePatterns.Split(PatternSeparator).Select(ConvertFilePatternToRegex).ToList()
            : [];
    }
}

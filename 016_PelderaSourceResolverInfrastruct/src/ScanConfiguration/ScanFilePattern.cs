/*
 * Turns a comma separated list of wildcard file patterns into case insensitive regular expressions
 * and tests paths against them. A path matches when any pattern fits either the whole path or just
 * its file name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public sealed class ScanFilePattern
{
    private const string PatternSeparator = ",";

    public ScanFilePattern()
    {
        Patterns = new List<Regex>();
    }

    public ScanFilePattern(string filePatterns)
    {
        // Null throws here, but empty or whitespace text gives no patterns at all rather than one
        // pattern.
        Ensure.NotNull(nameof(filePatterns), filePatterns);
        Patterns = ParseInputPatterns(filePatterns);
    }

    public List<Regex> Patterns { get; }

    /// <summary>
    /// Adds the other object's Regex instances to this list without removing duplicates.
    /// </summary>
    public void AppendPatterns(ScanFilePattern scanFilePattern)
    {
        Ensure.NotNull(nameof(scanFilePattern), scanFilePattern);
        Patterns.AddRange(scanFilePattern.Patterns);
    }

    public bool IsMatchingAnyPattern(string fullFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(fullFilePath), fullFilePath);
        // Example: pattern *.json matches C:\src\a.json through the full path, while pattern
        // a.json matches it only through the file name check.
        return Patterns.Any(r => r.IsMatch(fullFilePath)) ||
               Patterns.Any(r => r.IsMatch(Path.GetFileName(fullFilePath)));
    }

    private static Regex ConvertFilePatternToRegex(string filePattern)
    {
        var trimmedPattern = filePattern.Trim();
        // Escape turns * into \* and ? into \?, and these are mapped back to .* and . while dots
        // stay literal; the anchors force a whole string match. Example: " *.lock " becomes
        // ^.*\.lock$.
        var escapedPattern = "^" + Regex.Escape(trimmedPattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";

        // Singleline lets .* match across newlines as well.
        return new Regex(escapedPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    private static List<Regex> ParseInputPatterns(string filePatterns)
    {
        return filePatterns.IsNullOrWhitespace() 
            ? new List<Regex>() 
            : filePatterns.Split(PatternSeparator)
                .Select(ConvertFilePatternToRegex)
                .ToList();
    }
}

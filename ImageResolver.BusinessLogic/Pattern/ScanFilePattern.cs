/*
 * Turns a comma-separated list of file glob patterns into case-insensitive regexes and tests paths
 * against them. Each path is tried in full first, then by its file name alone.
 */
using System.Text.RegularExpressions;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Peldera.Infra;

namespace ImageResolver.BusinessLogic.Pattern;

public class ScanFilePattern
{
    private const string PatternSeparator = ",";
    public List<Regex> Patterns { get; }

    public ScanFilePattern()
    {
        Patterns = new List<Regex>();
    }

    public ScanFilePattern(string filePatterns)
    {
        Ensure.NotNull(nameof(filePatterns), filePatterns);

        Patterns = ParseInputPatterns(filePatterns);
    }

    public bool IsMatchingAnyPattern(string fullFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(fullFilePath), fullFilePath);

        return Patterns.Any(a => a.IsMatch(fullFilePath)) || Patterns.Any(a => a.IsMatch(Path.GetFileName(fullFilePath)));
    }

    private static Regex ConvertFilePatternToRegex(string filePattern)
    {
        // Escape turns * and ? into \* and \?, which are then swapped for .* and ., so every other
        // character stays literal. The anchors force a whole-string match: "lib?.so" becomes
        // ^lib.\.so$ and matches /usr/lib1.so only by its file name.
        var regexPattern = "^" + Regex.Escape(filePattern.Trim())
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";

        return new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// Empty or whitespace input gives no patterns, so nothing matches; an empty item, as in
    /// "a,,b", becomes ^$.
    /// </summary>
    private static List<Regex> ParseInputPatterns(string filePatterns) =>
        filePatterns.IsNullOrWhitespace()
            ? new List<Regex>()
            : filePatterns
                .Split(PatternSeparator)
                .Select(ConvertFilePatternToRegex)
                .ToList();
}

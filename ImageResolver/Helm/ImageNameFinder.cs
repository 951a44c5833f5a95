/*
 * Finds image: lines in a Helm template and fills in their {{ }} actions from the chart's values.
 * An action that evaluates to null stays as written, and any image still holding "{{" afterwards
 * is dropped, as are empty ones.
 */
using System.Text.RegularExpressions;
using ImageResolver.Helm.Contracts;

namespace ImageResolver.Helm;

public class ImageNameFinder : IImageNameFinder
{
    /// <summary>
    /// Multiline makes ^ and $ work per line, and the optional "- " allows list items. Trailing
    /// whitespace, a carriage return included, stays out of the image group.
    /// </summary>
    private static readonly Regex ImageLine = new(@"^\s*(-\s*)?image:\s*(?<image>\S.*?)\s*$", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Accepts the {{- and -}} trim markers and keeps surrounding spaces out of the expression
    /// group.
    /// </summary>
    private static readonly Regex Action = new(@"{{-?\s*(?<expression>.*?)\s*-?}}", RegexOptions.Compiled);

    public IEnumerable<string> FindImages(string template, IDictionary<string, string> values) =>
        ImageLine.Matches(template)
            .Select(match => Action.Replace(match.Groups["image"].Value, action => Evaluate(action.Groups["expression"].Value, values) ?? action.Value))
            .Select(image => image.Trim('"', '\'', ' '))
            .Where(image => image.Length > 0 && !image.Contains("{{"))
            .ToList();

    // Evaluates ".Values.a.b", "\"literal\"", "X | default Y", "default Y X" and ignores other pipeline functions (quote, ...).
    private static string Evaluate(string expression, IDictionary<string, string> values)
    {
        // With Values.tag = "1.25", .Values.tag | default "latest" gives "1.25"; with no such key,
        // the default step gives "latest". A function such as quote leaves result as it was.
        string result = null;

        foreach (var command in expression.Split('|').Select(part => part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            if (command.Length == 0) continue;

            if (command[0] == "default")
            {
                // Three words read as "default FALLBACK VALUE"; with fewer, the piped result is
                // the value, and the fallback is used when that value is null or empty.
                var given = command.Length > 2 ? Value(command[2], values) : result;
                result = string.IsNullOrEmpty(given) && command.Length > 1 ? Value(command[1], values) : given;
            }
            else if (command[0].StartsWith('.') || command[0].StartsWith('"'))
            {
                result = Value(command[0], values);
            }
        }

        return result;
    }

    /// <summary>
    /// Quoted tokens lose their quotes. Other tokens drop their leading dots, so ".Values.a" looks
    /// up "Values.a", and a missing key gives null.
    /// </summary>
    private static string Value(string token, IDictionary<string, string> values) =>
        token.StartsWith('"') ? token.Trim('"') : values.TryGetValue(token.TrimStart('.'), out var value) ? value : null;
}

/*
 * Regex helpers that reject null, empty or whitespace data and patterns before matching.
 * MatchInvariant ignores case under the invariant culture, while IsRegexMatch is case sensitive
 * and reports only whether a match was found.
 */
using System.Text.RegularExpressions;

namespace Peldera.Infra
{
    public static class RegexExtensions
    {
        public static Match MatchInvariant(string data, string pattern)
        {
            Ensure.NotNullOrWhitespace(nameof(data), data);
            Ensure.NotNullOrWhitespace(nameof(pattern), pattern);
            return Regex.Match(data, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public static bool IsRegexMatch(this string data, string pattern)
        {
            Ensure.NotNullOrWhitespace(nameof(data), data);
            Ensure.NotNullOrWhitespace(nameof(pattern), pattern);
            return Regex.Match(data, pattern).Success;
        }
    }
}

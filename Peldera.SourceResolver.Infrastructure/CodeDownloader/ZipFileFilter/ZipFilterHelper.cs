using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader.ZipFileFilter
{
    /// <summary>
    /// Static helpers to parse zip filter strings and convert bash glob patterns into
    /// compiled <see cref="Regex"/> instances.
    /// </summary>
    public static class ZipFilterHelper
    {
        /// <summary>
        /// Parses a comma separated filter string into a list of trimmed, non empty patterns.
        /// </summary>
        public static List<string> ParseFilterString(string input)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(input))
            {
                return result;
            }

            var parts = input.Split(',');
            foreach (var raw in parts)
            {
                var trimmed = raw.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                result.Add(trimmed);
            }

            return result;
        }

        /// <summary>
        /// Builds the <see cref="SearchPattern"/> list for each supplied raw pattern,
        /// stripping a leading <c>!</c> or <c>-</c> and tracking include/exclude plus the original index.
        /// </summary>
        public static List<SearchPattern> GetPatterns(IReadOnlyList<string> patterns)
        {
            return patterns
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Select((raw, index) =>
                {
                    var isInclude = raw[0] != '!' && raw[0] != '-';
                    if (!isInclude)
                    {
                        raw = raw.Substring(1).TrimStart();
                    }

                    var regex = ConvertToRegex(raw);
                    return new SearchPattern(raw, regex, isInclude, index);
                })
                .ToList();
        }

        /// <summary>
        /// Converts a single bash-style glob pattern into a case-insensitive, anchored regex:
        /// <c>**</c> and <c>*</c> match any sequence of characters,
        /// <c>?</c> matches one character.
        /// </summary>
        private static Regex ConvertToRegex(string pattern)
        {
            var escaped = Regex.Escape(pattern);
            escaped = escaped
                .Replace(@"\*\*", ".*")
                .Replace(@"\*", ".*")
                .Replace(@"\?", ".");

            return new Regex(@"^" + escaped + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }
    }
}

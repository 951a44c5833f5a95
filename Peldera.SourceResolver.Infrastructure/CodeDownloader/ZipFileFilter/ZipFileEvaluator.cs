/*
 * Decides whether each ZIP entry name is skipped, using comma-separated glob filters that
 * ZipFilterHelper parses and compiles once in the constructor. Backslashes become forward slashes
 * before any test, and the patterns are tried in list order.
 */
namespace Peldera.SourceResolver.Infrastructure.CodeDownloader.ZipFileFilter
{
    /// <summary>
    /// Evaluates ZIP entry names against a set of bash-glob style filter patterns.
    /// </summary>
    public sealed class ZipFileEvaluator
    {
        private readonly System.Collections.Generic.List<SearchPattern> _patterns;

        private const string FileNameCxScaResults = ".cxsca-results.json";

        public ZipFileEvaluator(string filters)
        {
            var parsed = ZipFilterHelper.ParseFilterString(filters);
            _patterns = ZipFilterHelper.GetPatterns(parsed);
        }

        private static string Normalize(string path) => path.Replace('\\', '/');

        public bool IsZipFileProtected(string entryName)
        {
            return Normalize(entryName).EndsWith(FileNameCxScaResults);
        }

        public bool IsZipFileToExclude(string entryName)
        {
            var normalized = Normalize(entryName);
            if (_patterns.Count == 0)
            {
                return false;
            }

            bool? result = null;
            bool hasEarlierInclude = false;

            foreach (var pattern in _patterns)
            {
                var match = pattern.Regex.IsMatch(normalized);
                if (!match && pattern.Pattern.StartsWith("**/"))
                {
                    match = pattern.Regex.IsMatch("/" + normalized);
                }

                if (match)
                {
                    // Later matches overwrite earlier ones, so the last matching pattern decides.
                    result = pattern.IsInclude;
                }
                else if (pattern.Index == 0 && pattern.IsInclude)
                {
                    hasEarlierInclude = true;
                }
            }

            var isInclude = result ?? !hasEarlierInclude;
            return !isInclude;
        }
    }
}

/*
 * Uri helpers that hash the query string, add a fragment built from the current time and a random
 * number, or merge query parameters.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Peldera.Infra
{
    public static class UriExtensions
    {
        private static readonly Random Random = new();
        public static string GetQuerySha1(this Uri value)
        {
            // Query keeps its leading '?', and that character is hashed too; a URI with no query
            // gives an empty string.
            return value.Query.Length >= 1 ? StringExtensions.CalculateSha1(value.Query) : string.Empty;
        }

        /// <summary>
        /// Adds a fragment to the url, bypassing the nav cache of browser.
        /// Does not reload the page
        /// </summary>
        public static Uri AddRandomFragment(this Uri url)
        {
            // Resolving "#..." against the URL replaces any existing fragment. The random part is
            // zero-padded to six digits.
            return new Uri(url, $"#{DateTime.UtcNow.ToUnixTime()}{Random.Next(0, 999_999).ToString().PadLeft(6, '0')}");
        }
        
        public static Uri AddGetParameters(this Uri url, Dictionary<string, string> parameters)
        {
            var builder = new UriBuilder(url);
            var query = HttpUtility.ParseQueryString(builder.Query);
            foreach (var parameter in parameters)
            {
                // Keys that already exist are overwritten, not duplicated; the query is re-encoded
                // when it is converted back to a string.
                query[parameter.Key] = parameter.Value;
            }

            builder.Query = query.ToString();
            return builder.Uri;
        }
    }
}

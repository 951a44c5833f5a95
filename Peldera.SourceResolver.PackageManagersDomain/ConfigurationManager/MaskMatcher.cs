/*
 * Scans text for placeholders of the form ${{ cx.<name>.username }}, password, url or url |
 * no_protocol and turns each match into a typed mask, in order of appearance.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager
{
    public static class MaskMatcher
    {
        /// <summary>
        /// The name group is lazy, so in cx.a.b.password it grows to a.b, because b alone is not a
        /// valid type.
        /// </summary>
        private static readonly Regex MaskRegex = new Regex(@"\${{\s*cx\.(?<name>.*?)\.(?<type>(username)|(password)|(url(\s*\|\s*(?<transform>(no_protocol)))?))\s*}}", RegexOptions.Compiled);

        public static IReadOnlyCollection<Mask> GetMasks(string input)
        {
            var result = new List<Mask>();

            var matches = MaskRegex.Matches(input);
            foreach (Match match in matches)
            {
                var integrationName = match.Groups["name"].Value;
                // Whitespace is removed so that "url | no_protocol" compares equal to
                // "url|no_protocol" below.
                var type = Regex.Replace(match.Groups["type"].Value, @"\s+", "");

                // Each mask keeps the full placeholder text; only the no_protocol form gets a
                // transform other than identity.
                Mask mask = type switch
                {
                    "username" => new UsernameMask(match.Value, integrationName, x => x),
                    "password" => new PasswordMask(match.Value, integrationName, x => x),
                    "url" => new UrlMask(match.Value, integrationName, x => x),
                    "url|no_protocol" => new UrlMask(match.Value, integrationName, Transformers.RemoveUrlProtocol),
                    _ => new EmptyMask()
                };

                result.Add(mask);
            }

            return result;
        }
    }
}

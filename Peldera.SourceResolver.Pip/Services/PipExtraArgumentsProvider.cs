/*
 * Collects pip index options from requirement lines and turns them back into arguments for install
 * commands. UpdateArguments finds -i, --index-url or --extra-index-url followed by a URL and
 * stores the value, keeping an index URL only if a HEAD request to it returns 200. GetArguments
 * then renders whatever is stored, quoted for the current shell. The values stay on the instance,
 * so those from earlier lines remain until a later match overwrites them.
 */
using System.Text;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class PipExtraArgumentsProvider : IPipExtraArgumentsProvider
    {
        public string IndexUrl { get; private set; } = string.Empty;
        public string ExtraIndexUrl { get; private set; } = string.Empty;
        
        private const string FlagRegexFormat = @"(?<flag>-i|--index-url|--extra-index-url)\s+{0}";
        private const string UrlRegex = @"(?<value>https?:\/\/(?:www\.|(?!www))[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\.[^\s]{2,}|www\.[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\.[^\s]{2,}|https?:\/\/(?:www\.|(?!www))[a-zA-Z0-9]+\.[^\s]{2,}|www\.[a-zA-Z0-9]+\.[^\s]{2,})";

        private readonly Regex _flagMatcher;
        private readonly IRestClient _restClient;

        public PipExtraArgumentsProvider(IRestClient restClient)
        {
            _restClient = restClient;
            _flagMatcher = new Regex(string.Format(FlagRegexFormat, UrlRegex));
        }

        public void UpdateArguments(string requirementLine)
        {
            var matches = _flagMatcher.Matches(requirementLine);

            // Matches are applied in order, so when a line holds the same flag twice, the last
            // usable value wins.
            foreach (Match match in matches)
            {
                var flag = match.Groups["flag"].Value;
                var value = match.Groups["value"].Value;

                switch (flag)
                {
                    case "-i" or "--index-url":
                        if (CheckIfSiteIsReachable(value))
                        {
                            IndexUrl = value;
                        }

                        break;
                    case "--extra-index-url":
                        // The extra index URL is stored as matched, with no reachability check.
                        ExtraIndexUrl = value;
                        break;
                }
            }
        }

        public string GetArguments()
        {
            // An empty value produces no flag, and Trim removes the leftover space. With only the
            // index URL set, the result is '--index-url' followed by the quoted URL, and with
            // nothing set it is an empty string.
            var index = string.IsNullOrEmpty(IndexUrl) ? "" : $"--index-url {QuoteArgument(IndexUrl)}";
            var extraIndex = string.IsNullOrEmpty(ExtraIndexUrl) ? "" : $"--extra-index-url {QuoteArgument(ExtraIndexUrl)}";

            return $"{index} {extraIndex}".Trim();
        }

        private static string QuoteArgument(string value)
        {
            if (Infrastructure.Utils.OperatingSystem.IsLinux())
            {
                return "'" + value.Replace("'", "'\\''") + "'";
            }

            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                if ("&|<>^()%\"!".IndexOf(character) >= 0)
                {
                    builder.Append('^');
                }

                builder.Append(character);
            }

            return builder.ToString();
        }

        private bool CheckIfSiteIsReachable(string url)
        {
            var request = new RestRequest(url, Method.HEAD);

            try
            {
                var response = _restClient.Execute(request);

                // Only status 200 counts as reachable, and a WebException is treated as
                // unreachable.
                return (int)response.StatusCode == 200;
            }
            catch (System.Net.WebException)
            {
                // Website is not available
                return false;
            }
        }
    }
}

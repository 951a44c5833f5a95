/*
 * Pulls pip index URLs out of requirement lines and renders them as pip arguments. UpdateArguments
 * scans a line for -i, --index-url or --extra-index-url followed by a URL. It overwrites the
 * stored value of that kind, so the last match wins and state carries across calls. GetArguments
 * turns the stored values into flags for later installs.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal sealed class PipExtraArgumentsProvider : IPipExtraArgumentsProvider
{
    private const string FlagRegexFormat = "(?<flag>-i|--index-url|--extra-index-url)\\s+{0}";

    private const string UrlRegex =
        @"(?<value>https?:\/\/(?:www\.|(?!www))[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\.[^\s]{2,}|www\.[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\.[^\s]{2,}|https?:\/\/(?:www\.|(?!www))[a-zA-Z0-9]+\.[^\s]{2,}|www\.[a-zA-Z0-9]+\.[^\s]{2,})";

    private readonly Regex _flagMatcher;
    private readonly IRestClient _restClient;

    public string IndexUrl { get; private set; } = string.Empty;
    public string ExtraIndexUrl { get; private set; } = string.Empty;

    public PipExtraArgumentsProvider(IRestClient restClient)
    {
        _restClient = restClient;
        _flagMatcher = new Regex(string.Format(FlagRegexFormat, UrlRegex));
    }

    public void UpdateArguments(string requirementLine)
    {
        foreach (Match match in _flagMatcher.Matches(requirementLine))
        {
            var captureName = match.Groups["flag"].Value;
            var captureValue = match.Groups["value"].Value;

            switch (captureName)
            {
                case "-i":
                case "--index-url":
                    // An unreachable main index is skipped: continue moves to the next match and
                    // keeps the previous IndexUrl. Extra index URLs are stored without this check.
                    if (_restClient.UrlIsUnreachable(captureValue))
                    {
                        continue;
                    }

                    IndexUrl = captureValue;
                    break;
                case "--extra-index-url":
                    ExtraIndexUrl = captureValue;
                    break;
            }
        }
    }

    public string GetArguments()
    {
        // If only ExtraIndexUrl is set, the result is --extra-index-url X, because Trim removes
        // the leading space. If neither is set, the result is an empty string.
        var index = string.IsNullOrEmpty(IndexUrl) ? "" : $"--index-url {IndexUrl}";
        var extraIndex = string.IsNullOrEmpty(ExtraIndexUrl) ? "" : $"--extra-index-url {ExtraIndexUrl}";

        return $"{index} {extraIndex}".Trim();
    }
}

/*
 * Scans requirement lines for index URL flags and keeps the latest accepted index URL and extra
 * index URL as state, then renders them as pip arguments. A primary index URL is accepted only
 * when a HEAD request to it returns 200; extra index URLs are taken unchecked.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class PipExtraArgumentsProvider : IPipExtraArgumentsProvider
{
    public string IndexUrl { get; private set; } = string.Empty;
    public string ExtraIndexUrl { get; private set; } = string.Empty;

    /// <summary>
    /// The {0} slot is filled with UrlRegex, so a match needs one of the three flags, then
    /// whitespace, then a URL captured as "value".
    /// </summary>
    private const string FlagRegexFormat = @"(?<flag>-i|--index-url|--extra-index-url)\s+{0}";

    private const string UrlRegex = @"(?<value>https?:\/\/(?:www\.|(?!www))[a-zA-Z0-9][a-zA-Z0-9-]+[a-zA-Z0-9]\.[^\s]{2,}|www\.[a-zA-Z0-9][a-zA-Z0-9-]"
                                    + @"+[a-zA-Z0-9]\.[^\s]{2,}|https?:\/\/(?:www\.|(?!www))[a-zA-Z0-9]+\.[^\s]{2,}|www\.[a-zA-Z0-9]+\.[^\s]{2,})";

    private readonly Regex _flagMatcher;
    private readonly Infrastructure.HttpRequests.IRestClient _restClient;

    public PipExtraArgumentsProvider(Infrastructure.HttpRequests.IRestClient restClient)
    {
        _restClient = restClient;
        _flagMatcher = new Regex(string.Format(FlagRegexFormat, UrlRegex));
    }

    public void UpdateArguments(string requirementLine)
    {
        var matchResult = _flagMatcher.Matches(requirementLine);
        // Matches are handled in order, so a later flag of the same kind overwrites an earlier
        // one, and stored values persist across calls.
        foreach (Match match in matchResult)
        {
            var flag = match.Groups["flag"].Value;
            var value = match.Groups["value"].Value;

            switch (flag)
            {
                case "-i" or "--index-url":
                {
                    // An unreachable or non-200 index URL is skipped and the previous IndexUrl is
                    // kept; continue moves on to the next match.
                    if (!CheckIfSiteIsReachable(value))
                        continue;

                    IndexUrl = value;
                    break;
                }
                case "--extra-index-url":
                {
                    ExtraIndexUrl = value;
                    break;
                }
            }
        }
    }

    public string GetArguments()
    {
        var indexUrlArguments = string.IsNullOrEmpty(IndexUrl) ? "" : "--index-url " + IndexUrl;
        var extraIndexArguments = string.IsNullOrEmpty(ExtraIndexUrl) ? "" : "--extra-index-url " + ExtraIndexUrl;

        // Trim removes the separator when either part is empty: only an extra URL E gives
        // "--extra-index-url E", and nothing set gives an empty string.
        return $"{indexUrlArguments} {(extraIndexArguments)}".Trim();
    }

    private bool CheckIfSiteIsReachable(string url)
    {
        var restRequest = new RestRequest(url, Method.HEAD);

        try
        {
            // Only a WebException from this call becomes false; other exceptions propagate to the
            // caller of UpdateArguments.
            var result = _restClient.Execute(restRequest);
            return result.StatusCode == System.Net.HttpStatusCode.OK;

            // Ignore exceptions, if we can't reach the site, it's ok
        }
        catch (System.Net.WebException)
        {
            return false;
        }
    }
}

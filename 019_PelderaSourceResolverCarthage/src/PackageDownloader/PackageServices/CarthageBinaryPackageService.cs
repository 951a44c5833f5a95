/*
 * Looks up the download URL for one version of a binary package. It fetches the package's list
 * over HTTP, reads the body as a JSON object that maps version strings to URL strings, and returns
 * the entry for the requested version, or for the highest version when none is given. An
 * unsuccessful response, an empty body, a parse error or a missing key each end in an empty string
 * rather than an exception.
 */
using System.Text.Json;
using Peldera.Logging.Abstractions.Interfaces;
using RestSharp;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;

public sealed class CarthageBinaryPackageService : ICarthageBinaryPackageService
{
    private readonly IRestClient _httpClient;
    private readonly IExtendedLogger _logger;

    public CarthageBinaryPackageService(
        IRestClient httpClient,
        IExtendedLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public string GetUrlForVersion(string binaryPackageListUrl, string version)
    {
        // The URL can still carry the quotes captured from the Cartfile line. The Uri is built
        // outside the try block, so a malformed address throws to the caller instead of returning
        // an empty string.
        var normalizedUrl = binaryPackageListUrl.Trim('"');
        var request = new RestRequest(new Uri(normalizedUrl));
        var response = _httpClient.Execute(request);
        if (!response.IsSuccessful)
        {
            _logger.Warning($"Fail to get url for version. Request to " +
                    $"url: {normalizedUrl} " +
                    $"failed with status code: {response.StatusCode}",
                response.ErrorException);
            return string.Empty;
        }

        if (string.IsNullOrEmpty(response.Content))
        {
            return string.Empty;
        }

        try
        {
            var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(response.Content);
            var normalizedVersion = version.Trim('"');
            // An empty version, as with an unconstrained package, selects the highest key by
            // CarthageVersion ordering. If the body deserialized to null, entries! throws here,
            // and the catch below turns that into an empty result.
            if (string.IsNullOrEmpty(normalizedVersion))
            {
                normalizedVersion = entries!.Keys
                    .Select(CarthageVersion.Parse)
                    .Max()
                    .ToString();
            }

            var carthageVersion = CarthageVersion.Parse(normalizedVersion);

            // The lookup uses the string that CarthageVersion.ToString produces, so a key matches
            // only if it is written in that same form.
            if (entries == null || !entries.ContainsKey(carthageVersion.ToString()))
            {
                return string.Empty;
            }

            return entries[carthageVersion.ToString()];
        }
        catch (Exception e)
        {
            _logger.Warning($"Could not get version for: {binaryPackageListUrl} with" +
                            $" version: {version}",
                e);
            return string.Empty;
        }
    }
}

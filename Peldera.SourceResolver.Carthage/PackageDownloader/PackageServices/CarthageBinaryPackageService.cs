/*
 * Fetches a binary package's JSON map from version strings to download URLs and returns the URL
 * for the requested version, or for the highest listed version when none is given. The request
 * goes through the netrc service. An unsuccessful response, an empty body, or an error while
 * parsing or looking up the version returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.NetRc;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthageBinaryPackageService : ICarthageBinaryPackageService
    {
        private readonly IRestClient _httpClient;
        private readonly INetRcService _netRcService;
        private readonly IExtendedLogger _logger;

        public CarthageBinaryPackageService(
            IRestClient httpClient,
            INetRcService netRcService,
            IExtendedLogger logger)
        {
            _httpClient = httpClient;
            _netRcService = netRcService;
            _logger = logger;
        }

        public async Task<string?> GetUrlForVersion(string binaryPackageListUrl, string version)
        {
            // Cartfile text can keep double quotes around the URL and the version, so both are
            // stripped before use.
            var url = binaryPackageListUrl.Trim('"');
            var request = new RestRequest(new Uri(url));
            var response = await _netRcService.RequestCall(_httpClient, request);
            if (!response.IsSuccessful)
            {
                _logger.Warning(
                    $"Fail to get url for version. Request to url: {url} failed with status code: {response.StatusCode}",
                    response.ErrorException);
                return string.Empty;
            }

            if (string.IsNullOrEmpty(response.Content))
            {
                return string.Empty;
            }

            try 
            {
                var versionToUrlDict =
                    JsonSerializer.Deserialize<Dictionary<string, string>>(response.Content);
                var versionFormatValid = version.Trim('"');
                if (string.IsNullOrEmpty(versionFormatValid))
                {
                    // An empty version picks the largest key: every key is parsed as a
                    // CarthageVersion and the maximum is formatted back to text, so a single
                    // unparseable key throws into the catch below.
                    versionFormatValid = versionToUrlDict.Keys.Select(CarthageVersion.Parse).Max().ToString();
                }

                var carthageVersion = CarthageVersion.Parse(versionFormatValid);

                // The lookup uses the parsed version's ToString form rather than the raw input, so
                // a key must equal that normalized text to be found.
                return versionToUrlDict is not null && versionToUrlDict.ContainsKey(carthageVersion.ToString()) ? versionToUrlDict[carthageVersion.ToString()] : string.Empty;
            }
            catch (Exception e)
            {
                _logger.Warning($"Could not get version for: {binaryPackageListUrl} with version: {version}", e);
                return string.Empty;
            }
        }
    }
}

/*
 * Looks up a project's id by name on a remote service whose domain and token come from
 * configuration, and reports every failure as Guid.Empty instead of throwing. The constructor
 * captures the base URL and token once. GetProjectAsync points the HTTP client at that URL, sends
 * a bearer-authenticated GET with the name as a query parameter, parses the JSON body and returns
 * the first project's id.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.Logging.Abstractions.Interfaces;
using ScaAppClient.ServiceClients.BrimeDorProjects.DTO;

namespace ScaAppClient.ServiceClients.BrimeDorProjects;

public sealed class BrimeDorProjectsClient : IBrimeDorProjectsClient
{
    private IExtendedLogger _logger;
    private HttpClient _httpClient;
    private readonly string _brimeDorBaseUrl;
    private readonly string _brimeDorToken;

    public BrimeDorProjectsClient(IExtendedLogger logger, HttpClient httpClient, ISourceResolverConfiguration configuration)
    {
        _logger = logger;
        _httpClient = httpClient;
        _brimeDorBaseUrl = configuration.BrimeDorDomain;
        _brimeDorToken = configuration.BrimeDorAuthToken;
    }
    
    public async Task<Guid> GetProjectAsync(string projectName)
    {
        // Missing configuration returns before any network call, so callers see the same
        // Guid.Empty as for an unknown project.
        if (string.IsNullOrEmpty(_brimeDorBaseUrl) || string.IsNullOrEmpty(_brimeDorToken))
        {
            _logger.Debug("BrimeDor base url or token is empty.");
            return Guid.Empty;
        }
        _logger.Debug("Getting project id.");

        try
        {
            // The relative path built below is resolved against this base address.
            _httpClient.BaseAddress = new Uri(_brimeDorBaseUrl);

            // Escaping keeps spaces or '&' in the name from breaking the query, e.g. "a b&c" is
            // sent as "a%20b%26c".
            var url = $"/api/projects?name={Uri.EscapeDataString(projectName)}";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _brimeDorToken);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning($"Could not get project id for project name: {projectName}.", null, new { response.StatusCode });
                return Guid.Empty;
            }

            var content = await response.Content.ReadAsStringAsync();

            var projectsResponse =
                Newtonsoft.Json.JsonConvert.DeserializeObject<BrimeDorProjectsResponse>(content);

            // Only the first match is used; a null body or missing project list yields null and
            // falls into the not-found branch.
            var project = projectsResponse?.Projects?.FirstOrDefault();

            if (project == null || project.Id == Guid.Empty)
            {
                _logger.Warning($"No project found with project name: {projectName}.");
                return Guid.Empty;
            }

            _logger.Debug($"Successfully retrieved project id: {project.Id} for project name: {projectName}.");
            return project.Id;
        }
        catch (Exception ex)
        {
            // Any exception, such as a malformed base URL, a network error or invalid JSON, is
            // logged only at debug level and mapped to Guid.Empty.
            _logger.Debug($"Failed getting project id for project name: {projectName}.", ex);
            return Guid.Empty;
        }
    }
}

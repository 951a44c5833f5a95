/*
 * Reads and writes a project's settings on the settings endpoint under the configured server URL.
 * Reads go through the authorized microservice client and fall back to an empty DTO. Writes use a
 * plain RestSharp client with an authorization header and only log failures.
 */
using System;
using System.Threading.Tasks;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.Logging.Abstractions.Interfaces;
using RestSharp;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaAppClient.ServiceClients.Settings;

public class SettingsServiceClient : ISettingsServiceClient
{
    private readonly IRestClientService _restClientService;
    private readonly IExtendedLogger _logger;
    private readonly string _baseUrl;

    public SettingsServiceClient(IScaAppClientConfiguration clientConfiguration,
        IRestClientService restClientService,
        IExtendedLogger logger)
    {
        this._restClientService = restClientService;
        this._logger = logger;
        // Both methods add projects/{projectId} to this base, which gives
        // ServerUrl/settings/projects/{projectId}.
        this._baseUrl = $"{clientConfiguration.ServerUrl}/settings";
    }

    /// <inheritdoc />
    public async Task<ProjectSettingsDto> GetProjectSettings(Guid projectId)
    {
        var restClient = await _restClientService.CreateRestClient();

        var relativeUrl = $"projects/{projectId}";
        // Error logging is turned off for this request, and a null result becomes an empty
        // settings object with both values null.
        var settings = await restClient
            .WithoutErrorLogs()
            .Get<ProjectSettingsDto>(_baseUrl, relativeUrl);

        if (settings is null)
        {
            return new ProjectSettingsDto();
        }

        _logger.Debug($"Current project settings: {nameof(ProjectSettingsDto.EnableExploitablePath)}->{settings.EnableExploitablePath}, {nameof(ProjectSettingsDto.PythonVersion)}->{settings.PythonVersion}");

        return settings;
    }

    /// <inheritdoc />
    public async Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto)
    {
        var restClient = await _restClientService.CreateHttpClient(_baseUrl);

        // The request URI is absolute and is built from the same base address the client was
        // created with.
        var request = new RestRequest(new Uri($"{_baseUrl}/projects/{projectId}"), Method.PUT);
        request.AddJsonBody(projectSettingsDto);

        _logger.Debug($"Updating project settings to: {nameof(ProjectSettingsDto.EnableExploitablePath)}->{projectSettingsDto.EnableExploitablePath}, {nameof(ProjectSettingsDto.PythonVersion)}->{projectSettingsDto.PythonVersion}");

        var response = await restClient.ExecuteAsync(request);

        // A failed PUT is logged as a warning with its status description and is not thrown, so
        // callers get no signal that the settings were not stored.
        if (!response.IsSuccessful)
        {
            _logger.Warning($"Could not update settings for project: {response.StatusDescription}");
        }
    }
}

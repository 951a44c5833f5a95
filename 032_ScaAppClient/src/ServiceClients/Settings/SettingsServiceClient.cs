/*
 * Reads and writes per-project settings under ServerUrl plus "/settings". Reads use the
 * microservice client state and turn a null reply into an empty settings object. Writes use a raw
 * RestClient PUT with the auth header, and a failed response is only logged as a warning, never
 * thrown. Both paths log the setting values at debug level.
 */
using System;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaAppClient.ServiceClients.Settings
{
    public class SettingsServiceClient : ISettingsServiceClient
    {
        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;
        private readonly string _baseUrl;

        public SettingsServiceClient(IScaAppClientConfiguration clientConfiguration, IRestClientService restClientService, IExtendedLogger logger)
        {
            _restClientService = restClientService;
            _logger = logger;
            _baseUrl = $"{clientConfiguration.ServerUrl}/settings";
        }

        public async Task<ProjectSettingsDto> GetProjectSettings(Guid projectId)
        {
            var client = await _restClientService.CreateRestClient();
            var relativeUrl = $"projects/{projectId}";
            var settingsDto = await client.WithoutErrorLogs().Get<ProjectSettingsDto>(_baseUrl, relativeUrl);

            if (settingsDto == null)
            {
                // A null reply becomes an object with both fields null, so this method does not
                // return null.
                return new ProjectSettingsDto();
            }

            _logger.Debug($"Current project settings: {nameof(ProjectSettingsDto.EnableExploitablePath)}->{settingsDto.EnableExploitablePath}, {nameof(ProjectSettingsDto.PythonVersion)}->{settingsDto.PythonVersion}");
            return settingsDto;
        }

        public async Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto)
        {
            // CreateHttpClient adds the authorization header and the proxy; the request below
            // still uses an absolute URI.
            var client = await _restClientService.CreateHttpClient(_baseUrl);
            var request = new RestSharp.RestRequest(new Uri($"{_baseUrl}/projects/{projectId}"), RestSharp.Method.PUT);
            request.AddJsonBody(projectSettingsDto);
            _logger.Debug($"Updating project settings to: {nameof(ProjectSettingsDto.EnableExploitablePath)}->{projectSettingsDto.EnableExploitablePath}, {nameof(ProjectSettingsDto.PythonVersion)}->{projectSettingsDto.PythonVersion}");
            var response = await client.ExecuteAsync(request);

            // An unsuccessful response is logged and swallowed. The method completes normally, so
            // callers cannot tell from it that the update failed.
            if (!response.IsSuccessful)
            {
                _logger.Warning($"Could not update settings for project: {response.StatusDescription}");
            }
        }
    }
}

/*
 * Talks to the project service under /risk-management/projects over REST. It looks a project up by
 * name, creates one from a name, teams and colon-separated tags, and updates teams and tags by id.
 * Each method builds a new rest client, switches off the logging it chains, and passes NotFound to
 * AllowStatusCodes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using ScaAppClient.ServiceClients.ProjectManagement.DTO;

namespace ScaAppClient.ServiceClients.ProjectManagement
{
    public sealed class ProjectManagementServiceClient : IProjectManagementServiceClient
    {
        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;
        private readonly string _baseUrl;

        public ProjectManagementServiceClient(
            IScaAppClientConfiguration clientConfiguration,
            IRestClientService restClientService,
            IExtendedLogger logger)
        {
            _restClientService = restClientService;
            _logger = logger;
            _baseUrl = clientConfiguration.ServerUrl + "/risk-management/projects";
        }

        /// <summary>
        /// Looks the project up by the name query parameter. A null response, or one whose Id is
        /// Guid.Empty, yields null, which callers read as not found.
        /// </summary>
        public async Task<ProjectDto> GetProjectIdAsync(string projectName)
        {
            var client = await _restClientService.CreateRestClient();
            client
                .AddRestRequestAdapter(request =>
                {
                    request.AddQueryParameter("name", projectName);
                });

            var projectDto = await client.WithoutErrorLogs()
                .WithoutSuccessLogs()
                .AllowStatusCodes(HttpStatusCode.NotFound)
                .Get<ProjectDto>(_baseUrl);

            return projectDto is { Id: var id } && id != Guid.Empty ? projectDto : null;
        }

        public async Task<Guid> CreateProjectAsync(string projectName, IReadOnlyCollection<string> assignedTeams, IEnumerable<string> projectTags)
        {
            var client = await _restClientService.CreateRestClient();
            var createProjectDto = new CreateProjectDto
            {
                Name = projectName,
                AssignedTeams = assignedTeams,
                Tags = new SortedDictionary<string, string>()
            };

            // Null tags are treated as none. Each tag is split on colons: "env:prod" gives key env
            // with value prod, and "beta" gives key beta with an empty value. "a:b:c" gives key a
            // with value b and drops the rest. A repeated key makes SortedDictionary.Add throw
            // ArgumentException.
            foreach (var tagDto in projectTags ?? Array.Empty<string>())
            {
                var tagParts = tagDto.Split(':');
                createProjectDto.Tags.Add(tagParts[0], tagParts.Length > 1 ? tagParts[1] : "");
            }

            var result = await client
                .WithoutSuccessLogs()
                .WithoutErrorLogs()
                .AllowStatusCodes(HttpStatusCode.NotFound)
                .PostForResult<ProjectDto>(createProjectDto, _baseUrl);

            // Returns the Id of the ProjectDto parsed from the POST response.
            return result.Id;
        }

        /// <summary>
        /// Sends the whole body with PUT to the project id appended to the base URL.
        /// </summary>
        public async Task UpdateProjectAsync(Guid projectId, UpdateProjectDto projectDto)
        {
            var client = await _restClientService.CreateRestClient();
            await client
                .WithoutSuccessLogs()
                .WithoutErrorLogs()
                .AllowStatusCodes(HttpStatusCode.NotFound)
                .Put(projectDto, $"{_baseUrl}/{projectId}");
        }
    }
}

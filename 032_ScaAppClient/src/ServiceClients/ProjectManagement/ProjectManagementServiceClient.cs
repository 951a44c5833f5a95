/*
 * Looks up and creates projects through the risk management projects endpoint. Both methods build
 * a new REST client per call against the same base URL. Lookup sends the name as a query
 * parameter, while creation posts a CreateProjectDto and returns the id the service assigns.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Peldera.MicroserviceCommunication.ApiClient;
using RestSharp;
using ScaAppClient.ServiceClients.ProjectManagement.DTO;

namespace ScaAppClient.ServiceClients.ProjectManagement
{
    public sealed class ProjectManagementServiceClient : IProjectManagementServiceClient
    {
        private readonly IRestClientService _restClientService;
        private readonly string _baseUrl;

        public ProjectManagementServiceClient(
            IScaAppClientConfiguration clientConfiguration,
            IRestClientService restClientService
        )
        {
            _restClientService = restClientService;
            _baseUrl = clientConfiguration.ServerUrl + "/risk-management/projects";
        }

        public async Task<Guid?> GetProjectIdAsync(string projectName)
        {
            var restClient = await _restClientService.CreateRestClient();
            restClient.AddRestRequestAdapter(request =>
            {
                request.AddQueryParameter("name", projectName);
            });

            var existingProject = await restClient
                .AllowStatusCodes(HttpStatusCode.NotFound)
                .WithoutSuccessLogs()
                .WithoutErrorLogs()
                .Get<ProjectDto>(_baseUrl);

            // No project object, or one whose Id is Guid.Empty, yields null; any other Id is
            // returned as is.
            return existingProject?.Id is null || existingProject.Id == Guid.Empty ? null : existingProject.Id;
        }

        public async Task<Guid> CreateProjectAsync(string projectName, IReadOnlyCollection<string> assignedTeams)
        {
            var restClient = await _restClientService.CreateRestClient();
            var request = new CreateProjectDto { Name = projectName, AssignedTeams = assignedTeams };

            var identity = await restClient
                .WithoutErrorLogs()
                .Post<ProjectDto, CreateProjectDto>(_baseUrl, resourceBody: request);

            // Only the Id of the created project is taken from the response.
            return identity.Id;
        }
    }
}

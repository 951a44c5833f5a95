/*
 * The lookup by name yields a nullable ProjectDto. Creation takes assigned teams and tags and
 * returns the new project's Guid, and updates target a project by its id.
 */
using ScaAppClient.ServiceClients.ProjectManagement.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ProjectManagement
{
    public interface IProjectManagementServiceClient
    {
        Task<ProjectDto?> GetProjectIdAsync(string projectName);

        Task<Guid> CreateProjectAsync(string projectName, IReadOnlyCollection<string> assignedTeams, IEnumerable<string> projectTags);
        Task UpdateProjectAsync(Guid projectId, UpdateProjectDto projectDto);
    }
}

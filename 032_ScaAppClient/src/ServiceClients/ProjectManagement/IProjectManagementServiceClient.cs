using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ProjectManagement
{
    /// <summary>
    /// The Sca.ProjectManagement client
    /// </summary>
    public interface IProjectManagementServiceClient
    {
        /// <summary>
        /// Retrieves the id of the project with the specified name, if it exists.
        /// </summary>
        /// <param name="projectName">The project name</param>
        /// <returns>The projectId</returns>
        Task<Guid?> GetProjectIdAsync(string projectName);

        /// <summary>
        /// Creates a project with SCA scans enabled.
        /// </summary>
        /// <param name="projectName">The project name.</param>
        /// <param name="assignedTeams">The assigned team.</param>
        Task<Guid> CreateProjectAsync(string projectName, IReadOnlyCollection<string> assignedTeams);
    }
}

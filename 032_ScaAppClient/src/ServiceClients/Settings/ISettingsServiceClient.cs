using System;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaAppClient.ServiceClients.Settings
{
    /// <summary>
    /// The Sca.Settings client
    /// </summary>
    public interface ISettingsServiceClient
    {
        /// <summary>
        /// Gets the project settings
        /// </summary>
        /// <param name="projectId">The project id</param>
        /// <returns>The project settings object</returns>
        Task<ProjectSettingsDto> GetProjectSettings(Guid projectId);

        /// <summary>
        /// Updated the <see cref="ProjectSettingsDto"/> for the specified project.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="projectSettingsDto">The project settings dto.</param>
        Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto);
    }
}

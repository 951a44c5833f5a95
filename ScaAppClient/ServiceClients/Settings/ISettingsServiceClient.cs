/*
 * Reads a project's settings, which may come back null, and inserts or updates them by project id.
 */
using ScaAppClient.ServiceClients.Settings.DTO;
using System;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.Settings
{
    public interface ISettingsServiceClient
    {
        Task<ProjectSettingsDto?> GetProjectSettings(Guid projectId);

        Task UpsertProjectSettings(Guid projectId, ProjectSettingsDto projectSettingsDto);
    }
}

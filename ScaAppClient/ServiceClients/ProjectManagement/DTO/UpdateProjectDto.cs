/*
 * Update body for a project. It has no Name, so Map copies only the teams and tags references,
 * sharing the same collection instances.
 */
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.ProjectManagement.DTO
{
    public class UpdateProjectDto
    {
        public IReadOnlyCollection<string> AssignedTeams { get; set; }
        public IDictionary<string, string> Tags { get; set; }

        public static UpdateProjectDto Map(ProjectDto dto) =>
            new()
            {
                AssignedTeams = dto.AssignedTeams,
                Tags = dto.Tags
            };
    }
}

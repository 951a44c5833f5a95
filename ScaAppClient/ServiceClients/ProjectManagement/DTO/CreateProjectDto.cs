/*
 * Request body for creating a project. Name carries the DataAnnotations Required attribute, while
 * teams and tags are optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ScaAppClient.ServiceClients.ProjectManagement.DTO
{
    public sealed class CreateProjectDto
    {
        [Required] public string Name { get; set; }
        public IReadOnlyCollection<string> AssignedTeams { get; set; }
        public IDictionary<string, string> Tags { get; set; }
    }
}

/*
 * Project identity returned by the project endpoints, both on lookup and on creation.
 */
using System;

namespace ScaAppClient.ServiceClients.ProjectManagement.DTO
{
    public sealed class ProjectDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

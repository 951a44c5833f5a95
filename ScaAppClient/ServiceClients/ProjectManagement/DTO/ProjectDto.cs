/*
 * A project as returned by the project service. The lookup in ProjectManagementServiceClient
 * treats an empty Id as not found.
 */
using System;
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.ProjectManagement.DTO
{
    public sealed class ProjectDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public IReadOnlyCollection<string> AssignedTeams { get; set; }
        public IDictionary<string, string> Tags { get; set; }
    }
}

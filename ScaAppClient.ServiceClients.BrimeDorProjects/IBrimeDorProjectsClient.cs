/*
 * Contract for resolving a project name to its id.
 */
using System;

namespace ScaAppClient.ServiceClients.BrimeDorProjects;

public interface IBrimeDorProjectsClient
{
    Task<Guid> GetProjectAsync(string projectName);
}

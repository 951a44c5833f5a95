/*
 * Shapes for deserializing the project search JSON; the client reads only the projects list and
 * each project's id.
 */
using Newtonsoft.Json;

namespace ScaAppClient.ServiceClients.BrimeDorProjects.DTO;

public sealed class BrimeDorProjectsResponse
{
    [JsonProperty("totalCount")]
    public int TotalCount { get; set; }

    [JsonProperty("filteredTotalCount")]
    public int FilteredTotalCount { get; set; }

    /// <summary>
    /// Left null when the JSON has no "projects" field.
    /// </summary>
    [JsonProperty("projects")]
    public List<BrimeDorProject> Projects { get; set; }
}

public sealed class BrimeDorProject
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }
}

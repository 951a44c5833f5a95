/*
 * Shapes the GraphQL containerVulnerabilities response: the wrapper maps that field to a paged
 * list whose items carry only a CVE id and a severity string.
 */
using Newtonsoft.Json;

namespace ScaAppClient.ServiceClients.BffClient.Containers
{
    public class ContainerVulnerabilityDto
    {
        [JsonProperty("cve")]
        public string Cve { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }
    }

    public class ContainerVulnerabilityResultsDto
    {
        [JsonProperty("containerVulnerabilities")]
        public QueryListResponseData<ContainerVulnerabilityDto> Lists { get; set; }
    }
}

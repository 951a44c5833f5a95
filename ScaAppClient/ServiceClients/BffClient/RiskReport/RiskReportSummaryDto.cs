/*
 * Deserialization targets for the GraphQL summary query. The outer type maps the summary field,
 * and the inner types hold the per-severity vulnerability and package counts, the risk score and
 * the legal-risk counts. The JsonProperty names match the fields requested in the query body built
 * in BffServiceClient one for one. A property added here is filled only if its field is also added
 * to that query string.
 */
using Newtonsoft.Json;

namespace ScaAppClient.ServiceClients.BffClient.RiskReport
{
    public class RiskReportSummaryDto
    {
        [JsonProperty("summary")]
        public RiskSummaryDto RiskSummary { get; set; }
    }

    public class RiskSummaryDto
    {
        [JsonProperty("criticalVulnerabilityCount")]
        public int CriticalVulnerabilityCount { get; set; }
        [JsonProperty("highVulnerabilityCount")]
        public int HighVulnerabilityCount { get; set; }
        [JsonProperty("mediumVulnerabilityCount")]
        public int MediumVulnerabilityCount { get; set; }
        [JsonProperty("lowVulnerabilityCount")]
        public int LowVulnerabilityCount { get; set; }
        /// <summary>
        /// The server's "none" severity maps to an Info-named property. The same applies to
        /// noneVulnerablePackages and to the "none" legal count.
        /// </summary>
        [JsonProperty("noneVulnerabilityCount")]
        public int InfoVulnerabilityCount { get; set; }
        [JsonProperty("totalPackages")]
        public int TotalPackages { get; set; }
        [JsonProperty("directPackages")]
        public int DirectPackages { get; set; }
        [JsonProperty("riskScore")]
        public double RiskScore { get; set; }
        [JsonProperty("totalOutdatedPackages")]
        public int TotalOutdatedPackages { get; set; }
        [JsonProperty("vulnerablePackages")]
        public int VulnerablePackages { get; set; }
        [JsonProperty("criticalVulnerablePackages")]
        public int CriticalVulnerablePackages { get; set; }
        [JsonProperty("highVulnerablePackages")]
        public int HighVulnerablePackages { get; set; }
        [JsonProperty("mediumVulnerablePackages")]
        public int MediumVulnerablePackages { get; set; }
        [JsonProperty("lowVulnerablePackages")]
        public int LowVulnerablePackages { get; set; }
        [JsonProperty("noneVulnerablePackages")]
        public int InfoVulnerablePackages { get; set; }
        [JsonProperty("totalPackagesWithLegalRisk")]
        public int TotalPackagesWithLegalRisk { get; set; }
        /// <summary>
        /// Initialized so the property is non-null when the response omits legalRisksCount, since
        /// Newtonsoft then leaves the initializer's value in place.
        /// </summary>
        [JsonProperty("legalRisksCount")]
        public LegalRisksCount LegalRisksCount { get; set; } = new();
    }

    public class LegalRisksCount
    {
        [JsonProperty("critical")]
        public int CriticalCount { get; set; }
        [JsonProperty("high")]
        public int HighCount { get; set; }
        [JsonProperty("medium")]
        public int MediumCount { get; set; }
        [JsonProperty("low")]
        public int LowCount { get; set; }
        [JsonProperty("none")]
        public int InfoCount { get; set; }

    }
}

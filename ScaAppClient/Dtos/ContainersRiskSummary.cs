/*
 * Holds vulnerability counts for containers as five integer counters, one per severity level from
 * critical down to unknown.
 */
namespace ScaAppClient.Dtos
{
    public class ContainersRiskSummary
    {
        public int CriticalVulnerabilityCount { get; set; }
        public int HighVulnerabilityCount { get; set; }
        public int MediumVulnerabilityCount { get; set; }
        public int LowVulnerabilityCount { get; set; }
        public int UnknownVulnerabilityCount { get; set; }
    }
}

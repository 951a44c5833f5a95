/*
 * Combines a risk summary with container severity counts; both properties start as fresh instances
 * rather than null.
 */
using ScaAppClient.ServiceClients.BffClient.RiskReport;

namespace ScaAppClient.Dtos
{
    public sealed class ScanSummaryDto
    {
        public RiskSummaryDto RiskSummary { get; init; } = new();
        public ContainersRiskSummary ContainersRiskSummary { get; init; } = new();
    }



}

/*
 * Fetches, per scan id, the container vulnerability counters and the risk report summary, the two
 * parts that make up ScanSummaryDto.
 */
using ScaAppClient.Dtos;
using ScaAppClient.ServiceClients.BffClient.RiskReport;
using System;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.BffClient
{
    public interface IBffServiceClient
    {
        Task<ContainersRiskSummary> GetContainerVulnerabilitiesCountersAsync(Guid scanId);

        Task<RiskSummaryDto> GetRiskReportSummary(Guid scanId);
    }
}

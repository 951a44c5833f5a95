/*
 * Fetches the warnings for a risk report and the status of a scan, matching the two same-named
 * IScaAppClient methods.
 */
using ScaAppClient.ServiceClients.RiskReport.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.RiskReport
{
    public interface IRiskManagementServiceClient
    {
        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);
        Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);
    }
}

/*
 * Reads risk report warnings and scan status from the risk-management endpoints. Each call creates
 * its own rest client with error logging turned off.
 */
using Peldera.MicroserviceCommunication.ApiClient;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.ScanService.DTO;

namespace ScaAppClient.ServiceClients.RiskReport;

public sealed class RiskManagementServiceClient : IRiskManagementServiceClient
{
    public RiskManagementServiceClient(IScaAppClientConfiguration clientConfiguration, IRestClientService restClientService)
    {
        _baseUrl = clientConfiguration.ServerUrl + "/risk-management";
        _restClientService = restClientService;
    }

    public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
    {
        var restClient = await _restClientService.CreateRestClient();

        // The deserialized list is returned directly as the read-only collection.
        return await restClient.WithoutErrorLogs()
            .Get<List<RiskReportWarningDto>>(_baseUrl, $"riskReports/{riskReportId}/warnings"); 
    }

    public async Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
    {

        var restClient = await _restClientService.CreateRestClient();

        var response = await restClient.WithoutErrorLogs()
            .Get<ScanStatusDto>(_baseUrl, $"scans/{scanId}/status");

        // This Enum.TryParse overload is case-sensitive and also accepts numeric strings. A null
        // or unmatched Name maps to ScanStatusCode.Unknown instead of throwing.
        return Enum.TryParse(response.Name, out ScanStatusCode status) ? status : ScanStatusCode.Unknown;
    }



    private readonly IRestClientService _restClientService;
    private readonly string _baseUrl;
}

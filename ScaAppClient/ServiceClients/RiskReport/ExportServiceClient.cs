/*
 * Requests a report export over REST and returns both a cloud download URL and an API download URL
 * for it. A POST to the requests endpoint returns the export id. The API URL is built from that id
 * without a network call. The cloud URL comes from polling the export status on the same rest
 * client until it reports Completed with a non-empty FileUrl.
 */
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient;
using Polly;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaAppClient.ServiceClients.RiskReport;

public sealed class ExportServiceClient : IExportServiceClient
{
    public ExportServiceClient(IRestClientService restClientService, IScaAppClientConfiguration clientConfiguration)
    {
        _restClientService = restClientService;
        _baseUrl = clientConfiguration.ServerUrl + "/export";
        // This is used as Polly's retry count: six retries after the first poll, so up to seven
        // status requests.
        _maximumNumberOfAttempts = 6;
    }

    public async Task<(string DownloadUrlCloud, string DownloadUrlApi)> ExportReportAsync(ExportRequestDto exportRequest)
    {
        var restClient = await _restClientService.CreateRestClient();
        var reportId = await PostRequestsExportReport(restClient, exportRequest);
        var reportDownloadUrlApi = GetExportReportDownloadUrlApi(reportId);
        var reportDownloadUrlCloud = await GetRequestsExportReport(restClient, reportId);

        return (reportDownloadUrlCloud, reportDownloadUrlApi);

    }

    private async Task<Guid> PostRequestsExportReport(IMicroserviceRestClientState restClient, ExportRequestDto exportRequest)
    {
        var response = await restClient.WithoutErrorLogs()
            .Post<ExportResponseDto>(_baseUrl, "requests", exportRequest);
        return response.ExportId;
    }


    private async Task<string> GetRequestsExportReport(IMicroserviceRestClientState restClient, Guid reportId)
    {
        // Registered only after the POST has been sent; the status GET path has no id of its own,
        // so exportId travels as a query parameter.
        restClient.AddRestRequestAdapter(request =>
        {
            request.AddQueryParameter("exportId", reportId.ToString());
        });

        // Retries on an empty result or on any exception, waiting 5 s each time, so about 30 s of
        // waiting in total before giving up.
        var retryPolicy = Policy
            .HandleResult<Maybe<string>>(r => !r.HasValue)
            .Or<Exception>()
            .WaitAndRetryAsync(_maximumNumberOfAttempts, _ => TimeSpan.FromSeconds(5));

        var downloadUrlCloud = await retryPolicy.ExecuteAsync(() =>
            GetRequestsExportReportDownloadUrlWithRetryPolicy(restClient));


        // An exception thrown on the last attempt propagates from Polly; a last attempt with no
        // URL leads to ValueOrThrow with ExportReportException.
        return downloadUrlCloud.ValueOrThrow(new ExportReportException("Could not get export report download url"));
    }

    private async Task<Maybe<string>> GetRequestsExportReportDownloadUrlWithRetryPolicy(IMicroserviceRestClientState restClient)
    {
        var downloadUrl = await GetRequestsExportReportDownloadUrl(restClient);

        return !downloadUrl.IsNullOrEmpty() ? Maybe<string>.Set(downloadUrl) : Maybe<string>.None;
    }

    private async Task<string> GetRequestsExportReportDownloadUrl(IMicroserviceRestClientState restClient)
    {
        var response = await restClient.WithoutErrorLogs()
            .Get<ExportStatusResponseDto>(_baseUrl, "requests");

        // Any status other than exactly "Completed" (case-sensitive) yields null, which the
        // wrapper turns into None and so into another retry.
        return response.ExportStatus == "Completed" ? response.FileUrl : default;
    }

    private string GetExportReportDownloadUrlApi(Guid reportId)
    {
        return $"{_baseUrl}/requests/{reportId}/download";
    } 

    private readonly IRestClientService _restClientService;
    private readonly string _baseUrl;
    private readonly int _maximumNumberOfAttempts;
}

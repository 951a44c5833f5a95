/*
 * Requests a report export and returns two download URLs, one for the cloud and one for the API.
 */
using ScaAppClient.ServiceClients.RiskReport.DTO;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.RiskReport
{
    public interface IExportServiceClient
    {
        Task<(string DownloadUrlCloud, string DownloadUrlApi)> ExportReportAsync(ExportRequestDto exportRequest);
    }
}

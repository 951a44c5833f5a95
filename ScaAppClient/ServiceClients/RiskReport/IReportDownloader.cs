/*
 * Saves a report to a file path, given both a cloud and an API download URL.
 */
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.RiskReport
{
    public interface IReportDownloader
    {
        Task DownloadReport(string reportDownloadUrlCloud, string reportFilePath, string reportDownloadUrlApi);
    }
}

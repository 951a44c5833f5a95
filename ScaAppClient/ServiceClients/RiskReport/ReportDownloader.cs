/*
 * Saves a finished report to a local file, trying two sources in turn. The cloud URL is fetched
 * with the injected HttpClient under a retry policy. Only when that never yields a stream is the
 * API URL fetched, through a freshly created rest client under the same policy. The stream
 * obtained is checked, rewound if seekable, copied to disk in chunks and disposed when
 * DownloadReport returns.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using Polly;
using RestSharp;

namespace ScaAppClient.ServiceClients.RiskReport;

public sealed class ReportDownloader : IReportDownloader
{
    public ReportDownloader(IExtendedLogger logger, HttpClient httpClient, IRestClientService restClientService)
    {
        _logger = logger;
        _httpClient = httpClient;
        _restClientService = restClientService;
        // This is a retry count rather than an attempt count: three retries after the first try,
        // so up to four requests per source.
        _maximumNumberOfAttempts = 3;
    }

    public async Task DownloadReport(string reportDownloadUrlCloud, string reportFilePath, string reportDownloadUrlApi)
    {
        using var remoteReportFile = await GetRemoteReportFile(reportDownloadUrlCloud, reportDownloadUrlApi);
        ValidateAndThrow(remoteReportFile);
        await StoreRemoteReportFileInDisk(remoteReportFile, reportFilePath);
    }

    private async Task<Stream> GetRemoteReportFile(string reportDownloadUrlCloud, string reportDownloadUrlApi)
    {
        // With 30 s between tries, one source can take about 90 s of waiting before the fallback
        // starts, and up to 180 s across both sources.
        var httpRetryPolicy = Policy
            .HandleResult<Maybe<Stream>>(r => !r.HasValue)
            .Or<Exception>()
            .WaitAndRetryAsync(_maximumNumberOfAttempts, _ => TimeSpan.FromSeconds(30));


        var remoteReportFile = await httpRetryPolicy.ExecuteAsync(() => 
            GetRemoteReportFileWithRetryPolicy(reportDownloadUrlCloud));

        // The API URL is tried only when every cloud attempt ended in None; a cloud stream is used
        // as it is.
        if (!remoteReportFile.HasValue)
        {
            remoteReportFile = await httpRetryPolicy.ExecuteAsync(() => 
                GetRemoteReportFileWithRetryPolicyAndRestClient(reportDownloadUrlApi));
        }

        return remoteReportFile.ValueOrThrow(new FileNotFoundException());
    }

    private async Task<Maybe<Stream>> GetRemoteReportFileWithRetryPolicy(string reportDownloadUrl)
    {
        try
        {
            _logger.Debug("Getting remote report file.");
            // ResponseHeadersRead returns once headers arrive, so the body is streamed from the
            // network instead of being buffered first.
            var response = await _httpClient.GetAsync(reportDownloadUrl, HttpCompletionOption.ResponseHeadersRead);

            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning("Could not get report file.", null, new { reportDownloadUrl });
                // The response is disposed here only on failure; on success its content stream
                // goes to the caller, which disposes it after copying.
                response.Dispose();
                return Maybe<Stream>.None;
            }

            var stream = await response.Content.ReadAsStreamAsync();
            return Maybe<Stream>.Set(stream);
        }
        catch (Exception ex)
        {
            // Turning the exception into None makes the retry policy treat it like a failed
            // status.
            _logger.Debug("Failed getting remote report file.", ex);
            return Maybe<Stream>.None;
        }
    }

    private async Task<Maybe<Stream>> GetRemoteReportFileWithRetryPolicyAndRestClient(string reportDownloadUrl)
    {
        try
        {
            _logger.Debug("Getting remote report file.");

            var client = await _restClientService.CreateHttpClient(reportDownloadUrl, true);
            var request = new RestRequest(Method.GET);
            var response = await client.ExecuteAsync(request);

            if (!response.IsSuccessful)
            {
                _logger.Warning("Could not get report file.", null, new { reportDownloadUrl });
                return Maybe<Stream>.None;
            }

            // The whole body is already in RawBytes, so wrapping it gives a seekable stream
            // starting at position 0.
            var stream = new MemoryStream(response.RawBytes);
            return Maybe<Stream>.Set(stream);
        }
        catch (Exception ex)
        {
            _logger.Debug("Failed getting remote report file.", ex);
            return Maybe<Stream>.None;
        }
    }

    private static void ValidateAndThrow(Stream remoteReportFile)
    {
        if (!remoteReportFile.CanRead)
        {
            throw new InvalidOperationException("Can not read remote report file");
        }

        if (remoteReportFile.CanSeek) remoteReportFile.Seek(0, SeekOrigin.Begin);
    }

    private static async Task StoreRemoteReportFileInDisk(Stream remoteReportFile, string reportFilePath)
    {
        // Rent may return an array larger than 65536 bytes; the loop reads up to buffer.Length, so
        // any extra space is used too.
        var buffer = ArrayPool<byte>.Shared.Rent(65536);

        try
        {
            // FileMode.Create overwrites an existing report file, and FileShare.Read lets readers
            // open it during the write. Disposal at the end of the try block keeps flush errors
            // inside the catch.
            using var fileStream = new FileStream(reportFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            int bytesRead;
            while ((bytesRead = await remoteReportFile.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
            }
        }
        catch (Exception ex)
        {
            throw new IOException("Failed to store network stream to disk.", ex);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, true);
        }
    }

    private readonly IExtendedLogger _logger;
    private readonly HttpClient _httpClient;
    private readonly IRestClientService _restClientService;
    private readonly int _maximumNumberOfAttempts;
}

/*
 * Downloads a project's code archive from a URL into a temporary file, retrying with exponential
 * backoff, then unzips it into a target folder and deletes the temporary file.
 * DownloadAndExtractCode drives the flow. The retry policy calls DownloadProjectArchive, which
 * logs how long ago the timestamp embedded in the URL was and streams the response body to disk.
 * ExtractProjectArchive then writes the entries into the folder. Downloads observe the scan-wide
 * cancellation token taken at construction. Download and extraction failures are logged and
 * rethrown, while temp-file cleanup and timestamp parsing log their errors and carry on.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Polly;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader;
using Extensions;

public sealed class ProjectCodeDownloader : IProjectCodeDownloader
{
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Counts retries after the first call, so the default of 5 allows up to six calls to
    /// DownloadProjectArchive.
    /// </summary>
    private readonly int _maximumNumberOfAttempts;
    private readonly ICurrentTimeProvider _currentTimeProvider;
    private readonly CancellationToken _scanCancellationToken;

    public ProjectCodeDownloader(IExtendedLogger logger, ICurrentTimeProvider currentTimeProvider, ICancellationTokenProvider cancellationTokenProvider, int maximumNumberOfAttempts = 5)
    {
        _logger = logger;
        _currentTimeProvider = currentTimeProvider;
        _maximumNumberOfAttempts = maximumNumberOfAttempts;
        _scanCancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task DownloadAndExtractCode(Uri projectCodeUrl, string projectFolderPath)
    {
        // Starts empty so the finally block can tell that no archive path was obtained, for
        // example when every attempt threw.
        string projectArchiveFilePath = string.Empty;
        try
        {
            // Retries when the download throws or yields an empty path, waiting 2^n seconds before
            // retry n: 2, 4, 8, 16 and 32 seconds for the default five retries. If the last retry
            // still throws, that exception propagates out of this method.
            projectArchiveFilePath = await Policy.HandleResult<string>(r => r.IsNullOrEmpty())
                .Or<Exception>()
                .WaitAndRetryAsync(_maximumNumberOfAttempts, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
                .ExecuteAsync(() => DownloadProjectArchive(projectCodeUrl));
            
            ExtractProjectArchive(projectFolderPath, projectArchiveFilePath);
        }
        finally
        {
            // Cleanup errors are only logged, so an exception thrown here never replaces one
            // already raised by the download or the extraction.
            try
            {
                if (!projectArchiveFilePath.IsNullOrWhitespace() && File.Exists(projectArchiveFilePath))
                {
                    File.Delete(projectArchiveFilePath);
                }
            }
            catch (Exception e)
            {
                _logger.Warning($"Failed to delete the temporary project archive file from {projectArchiveFilePath}", e);
            }
        }
    }

    /// <summary>
    /// Each attempt creates its own temporary file and returns its path once the body is fully
    /// written. On failure the partial file is removed and the exception is rethrown, so the retry
    /// policy sees it and can try again with a fresh file.
    /// </summary>
    private async Task<string> DownloadProjectArchive(Uri projectCodeUrl)
    {
        string tempFile = string.Empty;
        try
        {
            tempFile = Path.GetTempFileName();
            using HttpClient client = new HttpClient();
            var elapsed = ExtractElapsedTime(projectCodeUrl.ToString());
            _logger.Info($"Starting dependency resolution after {elapsed:g}", new
            {
                ElapsedSeconds = elapsed.TotalSeconds,
                ProjectCodeUrl = projectCodeUrl.ToString()
            });
            await client.DownloadFileTaskAsync(projectCodeUrl, tempFile, _scanCancellationToken);
            return tempFile; 
        }
        catch (Exception e)
        {
            _logger.Warning($"Failed to download the project from the supplied URL: {projectCodeUrl}", e);
            try
            {
                if (!tempFile.IsNullOrEmpty() && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch (Exception deleteException)
            {
                _logger.Warning($"Failed to delete the temporary project archive file from {tempFile}", deleteException);
            }
            // Rethrowing keeps the original stack and lets the retry policy in
            // DownloadAndExtractCode decide whether another attempt follows.
            throw;
        }
    }

    /// <summary>
    /// Creates the target folder when it is missing and unzips into it, overwriting files of the
    /// same name. Errors are logged with both paths and rethrown.
    /// </summary>
    private void ExtractProjectArchive(string projectFolderPath, string projectArchiveFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(projectFolderPath), projectFolderPath);
        try
        {
            if (!Directory.Exists(projectFolderPath))
            {
                Directory.CreateDirectory(projectFolderPath);
            }

            ZipFile.ExtractToDirectory(projectArchiveFilePath, projectFolderPath, true);
        }
        catch (Exception e)
        {
            _logger.Warning($"Failed to extract the downloaded project archive file ({projectArchiveFilePath}) to the specified path: {projectFolderPath}", e);
            throw;
        }
    }

    //ElapsedTime will calculate how much
    //time it took since the build was started
    //which will be the time in the URL.
    private TimeSpan ExtractElapsedTime(string url)
    {
        try
        {
            // Matches "20" followed by six digits, a dash, and six or more digits. ParseExact
            // below needs exactly nine digits after the dash (HHmmssfff), so a match with any
            // other count throws, lands in the catch and yields zero.
            Regex rg = new Regex("20[0-9]{6}-[0-9]{6,}");
            Match match = rg.Match(url);
            if (!match.Success)
            {
                _logger.Warning("Couldn't parse timestamp from download URL", null, new
                {
                    url
                });
                return TimeSpan.Zero;
            }

            DateTime resultParsed = DateTime.ParseExact(match.Value, "yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
            DateTime nowUtc = _currentTimeProvider.GetCurrentUtc();
            // Duration makes the gap non-negative, so a timestamp later than the current UTC time
            // still gives a positive value.
            TimeSpan diff1 = (nowUtc - resultParsed).Duration();
            return diff1;
        }
        catch (Exception ex)
        { 
            _logger.Warning("Failed to extract elapsed time", ex);
            return TimeSpan.Zero;
        }
    }
}

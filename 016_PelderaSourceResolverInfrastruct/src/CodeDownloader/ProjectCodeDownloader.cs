/*
 * Downloads a zip of project code to a temporary file, retrying failed attempts with growing
 * waits. It then extracts the zip into the project folder and deletes the temporary file, even if
 * extraction failed. DownloadAndExtractCode drives this: the retry policy calls
 * DownloadProjectArchive, which first logs how far the timestamp in the URL lies from now
 * (ExtractElapsedTime), and ExtractProjectArchive unpacks the result. Download and extraction
 * errors are logged and rethrown; delete errors are only logged.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.Utils;
using Polly;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader;

public sealed class ProjectCodeDownloader : IProjectCodeDownloader
{
    /// <summary>
    /// Passed to the policy as a retry count, so the download runs once plus up to this many
    /// retries; the default of 5 allows six calls.
    /// </summary>
    private readonly int _maximumNumberOfAttempts;
    private readonly IExtendedLogger _logger;
    private readonly ICurrentTimeProvider _currentTimeProvider;

    public ProjectCodeDownloader(
        IExtendedLogger logger,
        ICurrentTimeProvider currentTimeProvider,
        int maximumNumberOfAttempts = 5)
    {
        _logger = logger;
        _currentTimeProvider = currentTimeProvider;
        _maximumNumberOfAttempts = maximumNumberOfAttempts;
    }

    public async Task DownloadAndExtractCode(Uri projectCodeUrl, string projectFolderPath)
    {
        var projectArchiveFilePath = string.Empty;

        try
        {
            // Retries on any exception or on a null or empty path, waiting 2^n seconds before
            // retry n (2, 4, 8, 16, 32 by default); when the last retry throws, that exception
            // propagates.
            projectArchiveFilePath = await Policy
                .HandleResult<string>(r => r.IsNullOrEmpty())
                .Or<Exception>()
                .WaitAndRetryAsync(_maximumNumberOfAttempts, retryAttempt =>
                    TimeSpan.FromSeconds(Math.Pow(2, retryAttempt))  // Exponential Back Down 
                )
                .ExecuteAsync(() => DownloadProjectArchive(projectCodeUrl));

            ExtractProjectArchive(projectFolderPath, projectArchiveFilePath);
        }
        finally
        {
            try
            {
                // Deleting in finally also removes the archive after a failed extraction; the
                // catch keeps a delete error from replacing an exception that is already
                // propagating.
                if (!projectArchiveFilePath.IsNullOrWhitespace() && File.Exists(projectArchiveFilePath))
                {
                    File.Delete(projectArchiveFilePath);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to delete the temporary project archive file from {projectArchiveFilePath}", e);
            }
        }
    }

    private async Task<string> DownloadProjectArchive(Uri projectCodeUrl)
    {
        var tempFile = string.Empty;

        try
        {
            // Each attempt gets its own temp file; a failed attempt removes its own, and only the last path is tracked for deletion.
            tempFile = Path.GetTempFileName();

            using var client = new HttpClient();
            var elapsedTime = ExtractElapsedTime(projectCodeUrl.ToString());
            _logger.Info($"Starting dependency resolution after {elapsedTime:g}",
                new { seconds = elapsedTime.TotalSeconds, projectCodeUrl = projectCodeUrl.ToString() });

            // The download opens tempFile with FileMode.Create, so the empty file from
            // GetTempFileName is overwritten with the archive bytes.
            await client.DownloadFileTaskAsync(projectCodeUrl, tempFile);

            return tempFile;
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to download the project from the supplied URL: {projectCodeUrl}", e);
            if (!tempFile.IsNullOrWhitespace() && File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }
            // Rethrowing lets the retry policy see the failure and run another attempt.
            throw;
        }
    }

    private void ExtractProjectArchive(string projectFolderPath, string projectArchiveFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(projectFolderPath), projectFolderPath);

        try
        {
            if (!Directory.Exists(projectFolderPath))
            {
                Directory.CreateDirectory(projectFolderPath);
            }

            // The overwrite flag replaces files already in the project folder instead of failing
            // on them.
            ZipFile.ExtractToDirectory(projectArchiveFilePath, projectFolderPath, true);
        }
        catch (Exception e)
        {
            _logger.Error(
                $"Failed to extract the downloaded project archive file ({projectArchiveFilePath}) to the specified path: {projectFolderPath}",
                e);
            throw;
        }
    }

    private TimeSpan ExtractElapsedTime(string url)
    {
        try
        {
            // Matches 20 plus six digits, a dash and six or more digits; ParseExact below needs
            // exactly nine digits after the dash, so other lengths throw and the catch returns
            // zero.
            var regex = new Regex("20[0-9]{6}-[0-9]{6,}");
            var match = regex.Match(url);

            if (!match.Success)
            {
                _logger.Warning($"Couldn't parse timestamp from download URL", data: new { url = url });
                return TimeSpan.Zero;
            }

            var format = "yyyyMMdd-HHmmssfff";
            var relatedTimestamp = DateTime.ParseExact(match.Value, format, CultureInfo.InvariantCulture);
            var nextBuildTimestamp = relatedTimestamp + TimeSpan.FromHours(12);

            var now = _currentTimeProvider.GetCurrentUtc();
            var relatedDiff = (now - relatedTimestamp).Duration();
            var nextBuildDiff = (now - nextBuildTimestamp).Duration();

            // Both differences are absolute, and the smaller one is returned: three hours after
            // the timestamp gives 3h against 9h, so 3h; twenty hours after gives 20h against 8h,
            // so 8h; an exact match makes relatedDiff zero and returns 12h.
            if (nextBuildDiff < TimeSpan.Zero || (relatedDiff > TimeSpan.Zero && relatedDiff < nextBuildDiff))
            {
                return relatedDiff;
            }

            return nextBuildDiff;
        }
        catch (Exception exception)
        {
            _logger.Warning("Failed to extract elapsed time", exception);
            return TimeSpan.Zero;
        }
    }
}

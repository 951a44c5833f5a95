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
        string projectArchiveFilePath = string.Empty;
        try
        {
            projectArchiveFilePath = await Policy.HandleResult<string>(r => r.IsNullOrEmpty())
                .Or<Exception>()
                .WaitAndRetryAsync(_maximumNumberOfAttempts, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)))
                .ExecuteAsync(() => DownloadProjectArchive(projectCodeUrl));
            
            ExtractProjectArchive(projectFolderPath, projectArchiveFilePath);
        }
        finally
        {
            try
            {
                if (!projectFolderPath.IsNullOrWhitespace() && File.Exists(projectArchiveFilePath))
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

    private async Task<string> DownloadProjectArchive(Uri projectCodeUrl)
    {
        try
        {
            var tempFile = Path.GetTempFileName();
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
    //Dotnet will run around midday.
    private TimeSpan ExtractElapsedTime(string url)
    {
        try
        {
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

            DateTime resultParsed = DateTime.ParseExact(match.Value, "yyyyMMdd-hhmmssfff", CultureInfo.InvariantCulture);
            DateTime resultParsedMid = resultParsed + TimeSpan.FromHours(12);
            DateTime nowUtc = _currentTimeProvider.GetCurrentUtc();
            TimeSpan diff1 = (nowUtc - resultParsed).Duration();
            TimeSpan diff2 = (nowUtc - resultParsedMid).Duration();
            if (diff2 < TimeSpan.Zero || diff1 > TimeSpan.Zero && diff1 < diff2)
            {
                return diff1;
            }
            else
            {
                return diff2;
            }
        }
        catch (Exception ex)
        { 
            _logger.Warning("Failed to extract elapsed time", ex);
            return TimeSpan.Zero;
        }
    }
}

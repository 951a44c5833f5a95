/*
 * Disables NuGet package sources that do not answer, using NuGet.Configuration on a single given
 * config file. CleanNugetConfigSources splits the path into a directory and a file name, loads
 * only that config, and probes each source URL with a timed request. A source whose response is
 * not successful is disabled by name. Errors are logged as warnings rather than thrown, and the
 * temp NuGetScratch directory is removed afterwards whether or not probing succeeded.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using NuGet.Configuration;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Nuget.NugetSourceManagement;

public sealed class SourceCleaner: ISourceCleaner
{
    private readonly IRestClient _restClient;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly ISettingsWrapper _settingsWrapper;

    public SourceCleaner(IRestClient restClient, ISettingsWrapper settingsWrapper, IExtendedLogger logger, IFileSystem fileSystem)
    {
        _settingsWrapper = settingsWrapper;
        _restClient = restClient;
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public async Task CleanNugetConfigSources(string nugetConfigPath)
    {
        // A null or empty path is a no-op and nothing is logged.
        if (string.IsNullOrEmpty(nugetConfigPath)) return;
        _logger.Info("Checking the nuget sources");
        try
        {
            // A bare file name has no directory part, and GetDirectoryName returning null also
            // becomes an empty string.
            var rootDirectory = _fileSystem.Path.GetDirectoryName(nugetConfigPath) ?? string.Empty;
            var configFileName = _fileSystem.Path.GetFileName(nugetConfigPath);
            await DisableUnreachableSources(rootDirectory, configFileName);
        }
        catch (Exception e)
        {
            _logger.Warning("Unexpected error validating nuget config sources.", e);
        }
    }
    
    private async Task DisableUnreachableSources(string rootDirectory, string configFileName)
    {
        try
        {
            var settings = _settingsWrapper.LoadSpecificSettings(rootDirectory, configFileName);
            var packageSourceProvider = new PackageSourceProvider(settings);
            var packageSources = packageSourceProvider.LoadPackageSources();
            foreach (var source in packageSources)
            {
                // IsUrlUnreachable is passed as the callback that judges each response. Sources
                // are probed one after another, so total time grows with the number of sources.
                if (await _restClient.IsUrlUnreachableWithTimeout(IsUrlUnreachable, _logger, source.SourceUri.ToString()))
                {
                    packageSourceProvider.DisablePackageSource(source.Name);
                    _logger.Info($"The source {source.Name} has been disabled.");
                }
            }
        }
        finally
        {
            // Delete NuGetScratch directory if it exist
            var scratchDir = _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(), "NuGetScratch");
            if (_fileSystem.Directory.Exists(scratchDir))
            {
                // This runs in finally, so the directory is deleted even when loading settings
                // throws. An exception from the delete itself reaches the catch in
                // CleanNugetConfigSources.
                _fileSystem.Directory.Delete(scratchDir, true);
            }
        }
    }

    private bool IsUrlUnreachable(IRestResponse response, string url)
    {
        // Any response that RestSharp does not mark as successful, including non-2xx status codes,
        // counts as unreachable.
        if (response.IsSuccessful) return false;
        _logger.Info($"The following url: {url} is unreachable.", response);
        return true;
    }
}

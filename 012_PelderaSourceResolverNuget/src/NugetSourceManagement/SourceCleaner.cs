/*
 * Disables package sources in a given nuget config file when probing them times out.
 * CleanNugetConfigSources splits the path into directory and file name, loads the settings through
 * ISettingsWrapper, and asks the rest client whether each source URL is unreachable, passing
 * ValidateHttpResponse as the test. Sources judged unreachable are disabled through NuGet's
 * PackageSourceProvider. Any exception during this is logged as a warning and does not reach the
 * caller.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Extensions;
using NuGet.Configuration;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Nuget.NugetSourceManagement
{
    public sealed class SourceCleaner : ISourceCleaner
    {
        private readonly IRestClient _restClient;
        private readonly IExtendedLogger _logger;
        private readonly ISettingsWrapper _settingsWrapper;

        public SourceCleaner(IRestClient restClient, ISettingsWrapper settingsWrapper, IExtendedLogger logger)
        {
            _settingsWrapper = settingsWrapper;
            _restClient = restClient;
            _logger = logger;
        }

        public async Task CleanNugetConfigSources(string? nugetConfigPath)
        {
            // A null or empty path means there is no config to check, so nothing is logged or
            // changed.
            if (string.IsNullOrEmpty(nugetConfigPath))
            {
                return;
            }

            _logger.Info("Checking the nuget sources");

            try
            {
                // A bare file name gives an empty directory, and a null directory is also mapped
                // to empty.
                var rootDirectory = Path.GetDirectoryName(nugetConfigPath) ?? string.Empty;
                var configFileName = Path.GetFileName(nugetConfigPath);

                await DisableUnreachableSources(rootDirectory, configFileName);
            }
            catch (Exception ex)
            {
                _logger.Warning("Unexpected error validating nuget config sources.", ex);
            }
        }

        private async Task DisableUnreachableSources(string rootDirectory, string configFileName)
        {
            try
            {
                var settings = _settingsWrapper.LoadSpecificSettings(rootDirectory, configFileName);


                var sourceProvider = new PackageSourceProvider(settings);

                var sources = sourceProvider.LoadPackageSources();

                foreach (var source in sources)
                {
                    if (await _restClient.IsUrlUnreachableWithTimeout(ValidateHttpResponse, _logger, source.SourceUri.ToString()))
                    {
                        sourceProvider.DisablePackageSource(source.Name);
                        _logger.Info("The source " + source.Name + " has been disabled.");
                    }
                }
               
            }
            finally
            {
                // Runs even when loading or probing throws, removing NuGet's scratch folder under
                // the temp directory together with everything in it.
                var tmpFolderPath = Path.Combine(Path.GetTempPath(), "NuGetScratch");

                if (Directory.Exists(tmpFolderPath))
                {
                    Directory.Delete(tmpFolderPath, true);
                }
            }
        }

        private bool ValidateHttpResponse(IRestResponse response, string url)
        {
            // Only a failed response whose status is TimedOut counts as unreachable; other
            // failures, such as error status codes or connection errors, leave the source enabled.
            if (!response.IsSuccessful && response.ResponseStatus == ResponseStatus.TimedOut)
            {
                _logger.Info($"The following url: {url} is unreachable.", response);
                return true;
            }

            return false;
        }
    }
}

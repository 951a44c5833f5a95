/*
 * Builds the per-file resolve options for Cpan. Every scanned path whose file name is cpanfile or
 * cpanfile.snapshot, ignoring case, gets a CpanResolveOptions entry keyed by that path. The same
 * paths are then handed to the manifest store together with the scan arguments read at
 * construction. A directory holding both files yields two entries. The work runs inside a timer
 * tagged with the Cpan package manager.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Cpan.Model;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Cpan;

public sealed class CpanResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IStoreManifestFiles _storeManifestFiles;
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// Read once here, so Store always receives the scan arguments as they were when this analyzer
    /// was built.
    /// </summary>
    private readonly IScanArguments _scanArguments;

    public CpanResolveOptionsAnalyzer(
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles,
        IFileSystem fileSystem)
    {
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _storeManifestFiles = storeManifestFiles;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public bool IsQuickAnalyzer => false;

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var dictionary = new Dictionary<string, string>
        {
            { "PackageManager", "Cpan" }
        };
        return _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            dictionary);
    }

    private async Task<DependencyResolutionConfiguration>
        GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var resolutionConfigurations = new DependencyResolutionConfiguration();
        // This is a deferred query: it is evaluated by the loop and again by Store, and the
        // file-name filter runs each time.
        var manifestFilePaths = GetManifestFiles(relativeFilePaths);
        foreach (var filePath in manifestFilePaths)
        {
            // An exception while adding one path is logged at Info level and does not stop the
            // remaining paths from getting options.
            try
            {
                _logger.Debug("Found cpan file: " + filePath);
                resolutionConfigurations.FileResolveConfigurations.Add(filePath, new CpanResolveOptions());
            }
            catch (Exception exception)
            {
                _logger.Info("Fail to add " + filePath + " to resolution", exception);
            }
        }

        // Runs after the loop and receives every matched path, including any whose options entry
        // could not be added.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifestFilePaths);

        return resolutionConfigurations;
    }

    private IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
    {
        const string CpanFile = "cpanfile";
        return relativeFilePaths
            .Where(filePath =>
            {
                var fileName = _fileSystem.Path.GetFileName(filePath);
                // GetFileName returns null only for a null path, so this check just drops such
                // entries before the name comparison.
                return fileName != null && (fileName.EqualsIgnoreCase(CpanFile) ||
                                            fileName.EqualsIgnoreCase("cpanfile.snapshot"));
            });
    }
}

/*
 * Builds the per-file resolution configuration for Go modules. Every listed path whose file name
 * is go.mod or go.sum becomes a GoModulesResolveOptions entry keyed by its relative path, and the
 * same manifest paths are then handed to the manifest store. The whole pass is timed under
 * ResolveOptionsAnalyzerPM with a PackageManager dimension of GoModules. Each entry carries the
 * absolute path, the go.sum beside it if that file exists, and a skip flag that
 * GoModulesDependencyResolver turns into a NotSupported result. A directory holding both files is
 * therefore resolved through its go.mod only.
 */
using System.IO.Abstractions;
using Autofac.Features.AttributeFilters;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;

    public GoModulesResolveOptionsAnalyzer(IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
    }

    public bool IsQuickAnalyzer => false;
    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var metricDimensions = new Dictionary<string, string> { { "PackageManager", "GoModules" } };
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory), "ResolveOptionsAnalyzerPM", metricDimensions);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        var manifests = GetManifests(relativeFilePaths);
        foreach(var manifestRelativeFilePath in manifests)
        {
            try
            {
                var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, manifestRelativeFilePath);
                var lockFile = GetLockFilePath(manifestFilePath);
                // Example: with base /repo and entry svc/go.sum, the manifest path is
                // /repo/svc/go.sum and the lock path found is the same string, so the flag is
                // true. For svc/go.mod the lock is /repo/svc/go.sum and the flag is false. If
                // go.sum does not exist on disk, the lock is null and nothing is skipped.
                var shouldSkipResolveFile = manifestFilePath == lockFile;
                var goModulesResolveOptions = new GoModulesResolveOptions(manifestFilePath, lockFile, shouldSkipResolveFile);
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestRelativeFilePath, goModulesResolveOptions);
            }
            catch (Exception e)
            {
                // A failure on one path is logged and that path is left out of the configuration;
                // the loop continues with the rest.
                _logger.Warning($"Fail to add {manifestRelativeFilePath} to resolution", e);
            }
        }
        // Receives the deferred filtered sequence, which is evaluated again here. All matched
        // manifest paths are stored, including any that failed above.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifests);

        return dependencyResolutionConfiguration;
    }

    private IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath => _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("go.mod") || _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("go.sum"));
    }

    /// <summary>
    /// Returns null when the path has no directory part or no go.sum sits beside it. The existence
    /// check goes through the injected file system.
    /// </summary>
    private string GetLockFilePath(string manifestFilePath)
    {
        var directory = _fileSystem.Path.GetDirectoryName(manifestFilePath);
        if (directory == null)
        {
            return null;
        }
        var expectedLockFile = _fileSystem.Path.Combine(directory, "go.sum");
        return !_fileSystem.File.Exists(expectedLockFile)
            ? null
            : expectedLockFile;
    }
}

/*
 * Builds the resolution settings for each Poetry file. GenerateResolveOptions times the whole
 * pass, and one runtime is chosen for all files. Each pyproject.toml with a [tool.poetry] line,
 * and each poetry.lock, gets a PoetryResolveOptions entry keyed by its relative path. The
 * candidate list then goes to the manifest store. The resolver later reads these entries, and lock
 * files are flagged so that it reports them as Skip instead of resolving them.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Poetry;

public sealed class PoetryResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;
    private readonly CancellationTokenContext _cancellationToken;
    /// <summary>
    /// Built here with the same providers instead of being injected, so its file checks and version
    /// choice see the same scan arguments and feature flags.
    /// </summary>
    private readonly PoetryExecutionEnvironmentAnalyzer _executionEnvironmentAnalyzer;

    public PoetryResolveOptionsAnalyzer(IFileSystem fileSystem,
                                        IExtendedLogger logger,
                                        IExecutionTimeCollector executionTimeCollector,
                                        IScanArgumentsProvider scanArgumentsProvider,
                                        IStoreManifestFiles storeManifestFiles,
                                        ICancellationTokenProvider cancellationTokenProvider,
                                        IFeatureFlagsProvider featureFlagsProvider)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        _executionEnvironmentAnalyzer = new PoetryExecutionEnvironmentAnalyzer(_fileSystem, _logger,
            scanArgumentsProvider, featureFlagsProvider, cancellationTokenProvider);
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        // Tags the timing with the package manager, so Poetry's analysis time is recorded apart
        // from the others.
        var telemetryTags = new Dictionary<string, string>()
        {
            {"PackageManager", "Poetry"}
        };
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            telemetryTags);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        
        // Only a partial-results scan looks for a runtime in the files; any other scan uses
        // ExecutionEnvironment.Default. When the search finds nothing, FirstOrDefault yields the
        // type's default value. The same value goes into every file's options.
        var executionEnvironment = _scanArguments.ShouldResolvePartialResults
            ? (await _executionEnvironmentAnalyzer.GetExecutionEnvironment(relativeFilePaths, baseDirectory)).FirstOrDefault()
            : ExecutionEnvironment.Default;
        
        var manifestFilesRelativePaths = GetManifests(relativeFilePaths);
        
        foreach (var manifestFileRelativePath in manifestFilesRelativePaths)
        {
            try
            {
                var manifestFilePath = _fileSystem.Path.Combine(baseDirectory, manifestFileRelativePath);

                // Keeps pyproject.toml files with a [tool.poetry] line and every poetry.lock.
                // Example: base /src with app/pyproject.toml and app/poetry.lock. The manifest's
                // lock path is /src/app/poetry.lock, which differs from its own path, so it is
                // resolved with that lock file. The lock file's lock path equals itself, so it is
                // added with FileShouldNotBeResolved true.
                if (await IsNotPoetry(manifestFilePath) && !manifestFilePath.EndsWith("poetry.lock"))
                {
                    continue;
                }
                
                var lockFile = GetLockFilePath(manifestFilePath);

                var fileShouldNotBeResolved = manifestFilePath == lockFile;

                var resolveOptions = new PoetryResolveOptions(manifestFilePath, executionEnvironment, lockFile,
                    fileShouldNotBeResolved);
                
                // Keyed by the relative path, while the options hold the full path.
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFileRelativePath,
                    resolveOptions);

            }
            catch (Exception e)
            {
                // A failure drops only this file; the others are still added.
                _logger.Warning($"Fail to add {manifestFileRelativePath} to resolution", e);
            }
        }

        // Stores every name-matched candidate, including pyproject.toml files skipped above for
        // lacking a Poetry section. GetManifests returns a lazy sequence, so the filter runs again
        // here.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifestFilesRelativePaths, null);

        return dependencyResolutionConfiguration;
    }
    
    /// <summary>
    /// Same name filter, lock lookup and Poetry check as in PoetryExecutionEnvironmentAnalyzer.
    /// Change them together, so both classes keep agreeing on which files count.
    /// </summary>
    private IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath => _fileSystem.Path.GetFileName(filePath)
                                                              .EqualsIgnoreCase("pyproject.toml") ||
                                                   _fileSystem.Path.GetFileName(filePath)
                                                              .EqualsIgnoreCase("poetry.lock"));
    }
    
    private string? GetLockFilePath(string manifestFilePath)
    {
        var directory = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
        var lockFilePath = _fileSystem.Path.Combine(directory, "poetry.lock");

        if (!_fileSystem.File.Exists(lockFilePath))
        {
            return null;
        }

        return lockFilePath;
    }
    
    /// <summary>
    /// True means no trimmed line starts with [tool.poetry]. A missing file gives false, so this
    /// check does not drop it.
    /// </summary>
    private async Task<bool> IsNotPoetry(string manifestFilePath)
    {
        if (!_fileSystem.File.Exists(manifestFilePath))
        {
            return false;
        }
        
        var projectNameLine = await _fileSystem.File.ReadLinesAsync(manifestFilePath, _cancellationToken.ScanCombinedCancellationToken)
                                         .Where(c => !string.IsNullOrEmpty(c))
                                         .FirstOrDefaultAsync(s => s.Trim().StartsWith("[tool.poetry]"), _cancellationToken.ScanCombinedCancellationToken);

        return string.IsNullOrEmpty(projectNameLine);
    }
}

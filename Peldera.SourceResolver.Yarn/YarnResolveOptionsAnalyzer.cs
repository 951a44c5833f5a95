/*
 * Builds the Yarn resolution configuration for a scan. The candidates are yarn.lock paths with a
 * package.json beside them, taken shortest first. For each lock, the root manifest's workspaces
 * and any .yarnrc or .yarnrc.yml file go into a YarnResolveOptions keyed by the lock path.
 * Workspace manifests are added to the ignore list, and locks inside those workspaces are dropped
 * so they are not resolved on their own. Every lock taken up and every config file found are
 * stored as manifest files at the end, and the whole run is timed.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.Services;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IWorkspacesCollector _workspacesCollector;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;
    private readonly CancellationTokenContext _cancellationToken;

    public YarnResolveOptionsAnalyzer(
        IWorkspacesCollector workspacesCollector,
        IFileSystem fileSystem,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _workspacesCollector = workspacesCollector;
        _fileSystem = fileSystem;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        // Scan arguments and the cancellation token are read once at construction and reused for
        // every call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        // Tags the timing metric with the package manager name.
        var data = new Dictionary<string, string>
        {
            { "PackageManager", "Yarn" }
        };

        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            data);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var resolveOptions = new DependencyResolutionConfiguration();
        var manifestFilesRelativePaths = new List<string>();

        // Sorting by length puts shorter, usually shallower, paths first, e.g. yarn.lock before
        // packages/a/yarn.lock, so a root lock can claim its workspaces' locks before they are
        // reached.
        var yarnLocks = relativeFilePaths
            .Where(s => ValidYarnLock(baseDirectory, s))
            .OrderBy(p => p.Length)
            .ToList();

        while (yarnLocks.Any())
        {
            var yarnLock = yarnLocks.First();
            manifestFilesRelativePaths.Add(yarnLock);
            // Declared outside the try so the finally block can read it even when collecting
            // fails; in that case it stays empty.
            IReadOnlySet<WorkspaceFile> workspaces = new HashSet<WorkspaceFile>();

            try
            {
                var currentPath = _fileSystem.Path.GetDirectoryName(yarnLock) ?? string.Empty;
                var workingDirectory = _fileSystem.Path.Combine(baseDirectory, currentPath);
                var packageJson = _fileSystem.Path.Combine(workingDirectory, "package.json");
                var originalFileContent = await _fileSystem.ReadFileAsync(
                    packageJson,
                    _logger,
                    _cancellationToken.ScanCombinedCancellationToken);

                // A null from the collector is treated as no workspaces.
                workspaces = _workspacesCollector.CollectWorkspacesFiles(workingDirectory, currentPath,
                    originalFileContent) ?? new HashSet<WorkspaceFile>();

                // A config file at the scan base wins over one in the lock's directory. Either
                // comes back as a full path, or as empty when absent, and is stored relative to
                // the base.
                var yarnRcFile = GetYarnrcFile(baseDirectory, workingDirectory, ".yarnrc");
                var yarnRcYmlFile = GetYarnrcFile(baseDirectory, workingDirectory, ".yarnrc.yml");

                if (!yarnRcFile.IsNullOrEmpty())
                {
                    manifestFilesRelativePaths.Add(_fileSystem.Path.GetRelativePath(baseDirectory, yarnRcFile));
                }

                if (!yarnRcYmlFile.IsNullOrEmpty())
                {
                    manifestFilesRelativePaths.Add(_fileSystem.Path.GetRelativePath(baseDirectory, yarnRcYmlFile));
                }

                var resolveOption = new YarnResolveOptions(workspaces, yarnRcFile, yarnRcYmlFile);
                // Workspace manifests are ignored so they are not scanned as standalone projects;
                // they are carried in this lock's options instead.
                resolveOptions.IgnoreFiles.AddRange(workspaces.Select(w => w.RelativePath));
                resolveOptions.FileResolveConfigurations.Add(yarnLock, resolveOption);
            }
            catch (Exception e)
            {
                // A failing lock is logged and left out of the configuration, but its path was
                // already added to the stored manifest files.
                _logger.Warning($"Fail to add {yarnLock} to resolution", e);
            }
            finally
            {
                // Removing the current lock here, even after an exception, is what lets the while
                // loop end.
                yarnLocks.Remove(yarnLock);

                foreach (var workspaceFile in workspaces.Select(w => w.RelativePath))
                {
                    var workspacePath = _fileSystem.Path.GetDirectoryName(workspaceFile) ?? string.Empty;
                    var workspaceYarnLock = _fileSystem.Path.Combine(workspacePath, "yarn.lock");

                    // Each workspace's sibling yarn.lock is dropped, e.g. workspace
                    // repo/packages/a/package.json removes repo/packages/a/yarn.lock. The
                    // comparison is exact, so separators and casing must match the input paths.
                    yarnLocks.RemoveAll(s => workspaceYarnLock.Equals(s));
                }
            }
        }

        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifestFilesRelativePaths);

        return resolveOptions;
    }

    private bool ValidYarnLock(string baseDirectory, string path)
    {
        // Accepts a path whose file name is yarn.lock in any casing and whose directory, under the
        // base, also holds a package.json.
        return _fileSystem.Path.GetFileName(path).EqualsIgnoreCase("yarn.lock")
               && _fileSystem.File.Exists(_fileSystem.Path.Combine(baseDirectory,
                   _fileSystem.Path.GetDirectoryName(path) ?? string.Empty, "package.json"));
    }

    private string GetYarnrcFile(string baseDirectory, string manifestFileLocation, string configFile)
    {
        var fileBaseDirectory = _fileSystem.Path.Combine(baseDirectory, configFile);
        if (_fileSystem.File.Exists(fileBaseDirectory))
        {
            return fileBaseDirectory;
        }

        var file = _fileSystem.Path.Combine(manifestFileLocation, configFile);
        if (!_fileSystem.File.Exists(file))
        {
            return string.Empty;
        }

        return file;
    }
}

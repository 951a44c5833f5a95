/*
 * Builds Bower resolve options for each bower.json among the scanned paths, timed under
 * "ResolveOptionsAnalyzerPM". For each manifest it looks for a .bowerrc beside it, then in each
 * parent directory up to the base directory, and records a BowerResolveOptions keyed by the
 * manifest's relative path. A failure on one manifest is logged and skipped so the others are
 * still configured. All manifests, plus the configs found (made relative to the base directory),
 * are then handed to the manifest store.
 */
#region

using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using System;
using Peldera.Infra;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using System.IO.Abstractions;

#endregion

#nullable enable

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;
        private readonly IStoreManifestFiles _storeManifestFiles;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public BowerResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger,
            IStoreManifestFiles storeManifestFiles, IScanArgumentsProvider scanArgumentsProvider,
            IExecutionTimeCollector executionTimeCollector)
        {
            _logger = logger;
            _fileSystem = fileSystem;
            _storeManifestFiles = storeManifestFiles;
            _executionTimeCollector = executionTimeCollector;
            // Scan arguments are read once here and reused for every Store call made by this
            // instance.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public bool IsQuickAnalyzer => false;

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            var analyticsTags = new Dictionary<string, string>
            {
                {"PackageManager", nameof(Bower)}
            };
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
                "ResolveOptionsAnalyzerPM", analyticsTags);
        }

        private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
            IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            var configsToStore = new List<string>();

            // The filter is deferred, so it runs again each time the sequence is enumerated,
            // including through the Concat below.
            var manifestFilePaths = GetManifestFiles(relativeFilePaths);

            foreach (var manifestFilePath in manifestFilePaths)
            {
                try
                {
                    var manifestFileDir =
                        _fileSystem.Path.GetDirectoryName(_fileSystem.Path.Combine(baseDirectory, manifestFilePath));

                    _logger.Debug($"Found bower manifest: {manifestFilePath}");

                    var configFilePath = GetConfigFile(manifestFileDir!, baseDirectory);

                    // A config path found outside the manifest's own folder is still stored
                    // relative to the base; for example, base /repo and /repo/web/.bowerrc give
                    // web/.bowerrc.
                    if (!configFilePath.IsNullOrEmpty())
                        configsToStore.Add(_fileSystem.Path.GetRelativePath(baseDirectory, configFilePath!));

                    // Options are created even when no config was found; in that case
                    // BowerResolveOptions holds an empty string.
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFilePath,
                        new BowerResolveOptions(configFilePath));
                }
                catch (Exception ex)
                {
                    // A manifest that fails here gets no options, but it is still passed to the
                    // store, because the store list is built from all manifests.
                    _logger.Warning($"Fail to add {manifestFilePath} to resolution", ex);
                }
            }

            // The store receives the manifests first, then the config paths in the order they were
            // found.
            manifestFilePaths = manifestFilePaths.Concat(configsToStore);
            await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifestFilePaths);
            return dependencyResolutionConfiguration;
        }

        private IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
            => relativeFilePaths.Where(filePath => _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("bower.json"));

        /// <summary>
        /// The manifest's own directory wins; the upward walk is used only when the first lookup
        /// returns an empty string.
        /// </summary>
        private string? GetConfigFile(string manifestFileDir, string baseDirectory)
        {
            var configFilePath = GetConfigFileFromSameDirectory(manifestFileDir);
            return string.IsNullOrEmpty(configFilePath)
                ? GetConfigFileUpwardsDirectoryTree(manifestFileDir, baseDirectory)
                : configFilePath;
        }

        /// <summary>
        /// Returns an empty string, not null, when no .bowerrc exists, which is what GetConfigFile
        /// tests for.
        /// </summary>
        private string? GetConfigFileFromSameDirectory(string manifestFileDir)
        {
            var configFilePath = _fileSystem.Path.Combine(manifestFileDir, ".bowerrc");
            if (!_fileSystem.File.Exists(configFilePath))
                return string.Empty;
            _logger.Debug($"Found bower config: {configFilePath}");
            return configFilePath;
        }

        /// <summary>
        /// Walks from the manifest directory upward and stops at the first .bowerrc. For example,
        /// base /repo and start /repo/web/app check /repo/web/app, /repo/web and /repo, then stop
        /// because /repo equals the base. The walk also stops when GetDirectoryName yields null or
        /// empty above the root. The base comparison is an exact string match.
        /// </summary>
        private string? GetConfigFileUpwardsDirectoryTree(string? manifestFileDir, string baseDirectory)
        {
            Ensure.NotNullOrEmpty(nameof(baseDirectory), baseDirectory);

            while (true)
            {
                if (string.IsNullOrEmpty(manifestFileDir))
                    return string.Empty;

                var configFilePath = _fileSystem.Path.Combine(manifestFileDir, ".bowerrc");
                if (_fileSystem.File.Exists(configFilePath))
                {
                    _logger.Debug($"Found bower config: {configFilePath}");
                    return configFilePath;
                }

                if (baseDirectory.Equals(manifestFileDir))
                    return string.Empty;

                // Trimming the trailing separator makes GetDirectoryName step to the parent;
                // "/repo/web/" would give back "/repo/web" instead of "/repo".
                manifestFileDir = _fileSystem.Path.GetDirectoryName(
                    manifestFileDir!.TrimEnd(_fileSystem.Path.DirectorySeparatorChar));
            }
        }
    }
}

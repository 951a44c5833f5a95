/*
 * Builds the CocoaPods resolve options for a scan. From the scanned relative paths it keeps every
 * file named Podfile or Podfile.lock, compared case-insensitively. Each kept relative path maps to
 * CocoaPodsResolveOptions holding its full path and, if one exists in the same directory, the path
 * of a Podfile.lock. A file that throws is logged and left out while the rest continue. The same
 * filtered list is then handed to IStoreManifestFiles under the scan id, and the whole pass is
 * timed per package manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.CocoaPods
{
    public sealed class CocoaPodsResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        /// <summary>
        /// Taken from the provider at construction. Its ScanId keys the stored manifest list.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IStoreManifestFiles _storeManifestFiles;

        public CocoaPodsResolveOptionsAnalyzer(IFileSystem fileSystem,
                                               IExtendedLogger logger,
                                               IExecutionTimeCollector executionTimeCollector,
                                               IScanArgumentsProvider scanArgumentsProvider,
                                               IStoreManifestFiles storeManifestFiles)
        {
            _logger = logger;
            _fileSystem = fileSystem;
            _executionTimeCollector = executionTimeCollector;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _storeManifestFiles = storeManifestFiles;
        }

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory,
            IScanArguments scanArguments)
        {
            // Times the whole option-building pass under the CocoaPods module name.
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
                "DepedencyResolveOptionsAnalyzer",
                ResolvingModuleType.CocoaPods.ToString());
        }

        private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            // This is a lazy Where query, evaluated once by the loop and again when it is passed
            // to Store.
            var manifestFiles = GetManifestFiles(relativeFilePaths);

            foreach (string relativeFilePath in manifestFiles)
            {
                // The try is per file, so an exception for one path drops only that entry.
                try
                {                    
                    var manifestFileFullPath = Path.Combine(baseDirectory, relativeFilePath);
                    _logger.Debug($"Found Podfile: {relativeFilePath}");
                    // A Podfile.lock entry also gets its own path as LockFile, because GetLockFile
                    // looks in the directory of whatever path it is given.
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath, new CocoaPodsResolveOptions(manifestFileFullPath, GetLockFile(manifestFileFullPath)));
                }
                catch (Exception e)
                {
                    _logger.Warning($"Fail to add {relativeFilePath} to resolution", e);
                }
            }
            
            await _storeManifestFiles.Store(baseDirectory, _scanArguments.ScanId.ToString(), manifestFiles);
            return dependencyResolutionConfiguration;
        }

        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName) || Path.GetFileName(filePath).EqualsIgnoreCase(Constants.LockFileName));
        }

        private string GetLockFile(string manifestFileFullPath)
        {
            // GetDirectoryName yields null for a root path. That is mapped to empty, and the check
            // below treats empty like a missing lock.
            var manifestDirectory = Path.GetDirectoryName(manifestFileFullPath) ?? string.Empty;
            var lockFileFullPath = Path.Combine(manifestDirectory, Constants.LockFileName);
            var lockFileMissing = !_fileSystem.FileExists(lockFileFullPath);
            
            // Example: for /src/app/Podfile it checks /src/app/Podfile.lock through IFileSystem
            // and returns that path if it exists, otherwise an empty string.
            if (string.IsNullOrEmpty(manifestDirectory) || lockFileMissing)
            {
                return string.Empty;
            }
            
            _logger.Debug($"Found Podfile.lock: {lockFileFullPath}");
            return lockFileFullPath;
        }
    }
}

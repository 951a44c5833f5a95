/*
 * Turns scanned file paths into per-file Go resolve options. It keeps only files named go.mod or
 * go.sum, looks for a go.sum in each one's directory, and records options keyed by the relative
 * path. The whole pass is timed for the GoModules package manager. A failure on one file is logged
 * and that file is left out, and the other files are still processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.GoModules
{
    public sealed class GoModulesResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public GoModulesResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory, IScanArguments scanArguments)
        {
            // The scanArguments parameter is not used by the analysis; only the paths and base
            // directory are passed on.
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory), "ResolveOptionsAnalyzer", ResolvingModuleType.GoModules.ToString());
        }

        private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths,
            string baseDirectory)
        {
            var configuration = new DependencyResolutionConfiguration();
            var manifests = GetManifests(relativeFilePaths);

            foreach (var relativeManifestFilePath in manifests)
            {
                try
                {
                    // Options store the absolute path, while the configuration is keyed by the
                    // relative path as received.
                    var manifestFilePath = Path.Combine(baseDirectory, relativeManifestFilePath);
                    var lockFilePath = GetLockFilePath(manifestFilePath);
                    // Flags go.sum entries. For "a/go.sum", the lock lookup returns "a/go.sum"
                    // when the file exists, so the paths match and the flag is true. For
                    // "a/go.mod", the lookup gives "a/go.sum" or null, so the flag is false.
                    var fileNotResolved = manifestFilePath == lockFilePath;
                    var resolveOptions = new GoModulesResolveOptions(manifestFilePath, lockFilePath, fileNotResolved);
                    configuration.FileResolveConfigurations.Add(relativeManifestFilePath, resolveOptions);
                }
                catch (Exception e)
                {
                    // Any exception while building or adding this entry is logged and the entry is
                    // skipped, so the loop goes on with the next manifest.
                    _logger.Warning($"Fail to add {relativeManifestFilePath} to resolution", e);
                }
            }

            return configuration.ToTask();
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
        {
            // Matching is by file name only and ignores case, so "GO.MOD" in any folder also
            // counts.
            return relativeFilePaths.Where(filePath =>
                Path.GetFileName(filePath).EqualsIgnoreCase("go.mod") ||
                Path.GetFileName(filePath).EqualsIgnoreCase("go.sum")
            );
        }

        /// <summary>
        /// Returns the go.sum path in the manifest's directory if the file system reports that it
        /// exists. It returns null when there is no directory part or no such file.
        /// </summary>
        private string? GetLockFilePath(string manifestFilePath)
        {
            var manifestDirectory = Path.GetDirectoryName(manifestFilePath);
            if (manifestDirectory == null)
            {
                return null;
            }
            var lockFilePath = Path.Combine(manifestDirectory, "go.sum");
            if (!_fileSystem.FileExists(lockFilePath))
            {
                return null;
            }

            return lockFilePath;
        }
    }
}

/*
 * Produces Poetry resolve options for the files of a scan. Paths named pyproject.toml or
 * poetry.lock (in any case) are kept, and a pyproject.toml without a [tool.poetry] line is
 * skipped. Each kept file is paired with a poetry.lock in its folder when one exists, and a lock
 * file itself is marked not to be resolved. A failure on one file is logged and the loop moves on.
 * The whole run is timed, and all matching paths are then handed to manifest storage under the
 * scan id.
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
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using System.Text.Json;

namespace Peldera.SourceResolver.Poetry
{
    public sealed class PoetryResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IScanArguments _scanArguments;
        private readonly IStoreManifestFiles _storeManifestFiles;

        public PoetryResolveOptionsAnalyzer(
            IFileSystem fileSystem,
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

        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments)
        {
            return _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
                nameof(DepedencyResolveOptionsAnalyzer),
                ResolvingModuleType.Poetry.ToString());
        }

        private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            // GetManifests is a lazy query; it is enumerated here and again by the Store call
            // below.
            IEnumerable<string> manifestFilesRelativePaths = GetManifests(relativeFilePaths);
            foreach (string manifestFileRelativePath in manifestFilesRelativePaths)
            {
                try
                {
                    string manifestFilePath = Path.Combine(baseDirectory, manifestFileRelativePath);

                    // Every candidate is read first; a poetry.lock passes even without a
                    // [tool.poetry] line, while a pyproject.toml needs one.
                    if (await IsNotPoetry(manifestFilePath) && !manifestFilePath.EndsWith("poetry.lock"))
                    {
                        continue;
                    }

                    var lockFilePath = GetLockFilePath(manifestFilePath); 
                    // For "/repo/app/poetry.lock" the sibling lock path is the same string, so the
                    // flag is true; for "/repo/app/pyproject.toml" it is false.
                    var fileShouldNotBeResolved = manifestFilePath == lockFilePath;

                    var poetryResolveOptions = new PoetryResolveOptions(manifestFilePath, lockFilePath, fileShouldNotBeResolved);
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(manifestFileRelativePath, poetryResolveOptions);
                }
                catch (Exception ex)
                {
                    // Catching here keeps one unreadable or failing file from dropping the rest of
                    // the configuration.
                    _logger.Warning($"Fail to add {manifestFileRelativePath} to resolution", ex);
                }
            }

            // Receives every matching path, including those skipped above for lacking a
            // [tool.poetry] line.
            await _storeManifestFiles.Store(baseDirectory, _scanArguments.ScanId.ToString(), manifestFilesRelativePaths);
            return dependencyResolutionConfiguration;
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("pyproject.toml") ||
                                                       Path.GetFileName(filePath).EqualsIgnoreCase("poetry.lock"));
        }

        private string GetLockFilePath(string manifestFilePath)
        {
            // GetDirectoryName returns null for a root path; the empty fallback then yields the
            // bare name "poetry.lock".
            var poetryLockFilePath = Path.Combine(Path.GetDirectoryName(manifestFilePath) ?? string.Empty, "poetry.lock");
            if (!_fileSystem.FileExists(poetryLockFilePath))
            {
                // Null tells later steps that no lock file exists.
                return null;
            }

            return poetryLockFilePath;
        }

        /// <summary>
        /// True when no line, after trimming, begins with "[tool.poetry]"; a line such as
        /// "[tool.poetry.dependencies]" alone does not count.
        /// </summary>
        private async Task<bool> IsNotPoetry(string manifestFilePath)
        {
            return string.IsNullOrEmpty((await _fileSystem.ReadFileAsync(manifestFilePath))
                .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .ToList().FirstOrDefault(s => s.Trim().StartsWith("[tool.poetry]")));
        }
    }
}

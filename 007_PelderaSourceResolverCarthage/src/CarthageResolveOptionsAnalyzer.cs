/*
 * Builds the per-file Carthage resolution configuration. For each input path whose file name is
 * Cartfile, it looks for a sibling Cartfile.resolved and Cartfile.private and adds an options
 * entry for every file found, keyed by its path relative to the base directory. A Cartfile that
 * has a resolved sibling is flagged so the resolver skips it in favour of the resolved file. A
 * failure on one Cartfile is logged and the remaining ones are still processed. The work runs
 * synchronously inside a timing wrapper, which receives an already completed task.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.Interfaces.Utils;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Interface;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using IFileSystem = Peldera.SourceResolver.Infrastructure.FileSystem.IFileSystem;

namespace Peldera.SourceResolver.Carthage
{
    public sealed class CarthageResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public CarthageResolveOptionsAnalyzer(
            IFileSystem fileSystem,
            IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments)
        {
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                    () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
                    "ResolveOptionsAnalyzer",
                    ResolvingModuleType.Carthage.ToString());
        }

        private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            // Only paths whose file name equals Cartfile are handled; the sibling files are found
            // from each Cartfile's directory, not from the input list.
            foreach (var manifest in GetManifestFiles(relativeFilePaths))
            {
                try
                {
                    var manifestFileFullPath = Path.Combine(baseDirectory, manifest);
                    var privateManifestFile = GetPrivateManifestFile(manifestFileFullPath);
                    var resolvedManifestFile = GetResolvedManifestFile(manifestFileFullPath);

                    // For example, base "/repo" and manifest "ios/Cartfile" give
                    // "/repo/ios/Cartfile", then "/ios/Cartfile", then "ios/Cartfile". Replace
                    // removes every occurrence of the base text, and an empty baseDirectory makes
                    // Replace throw, which the catch turns into a warning.
                    var relativePath = manifestFileFullPath
                        .Replace(baseDirectory, string.Empty)
                        .TrimStart(Path.DirectorySeparatorChar);

                    // The resolved file's path is empty when it does not exist, so emptiness
                    // stands for absence.
                    var existResolved = !string.IsNullOrWhiteSpace(resolvedManifestFile);

                    _logger.Debug($"Found Cartfile: {relativePath}");

                    if (existResolved)
                    {
                        var relativeResolvedPath = resolvedManifestFile
                            .Replace(baseDirectory, string.Empty)
                            .TrimStart(Path.DirectorySeparatorChar);

                        // The Cartfile.resolved entry is neither private nor skipped, so the
                        // resolver reads it as a manifest of its own.
                        dependencyResolutionConfiguration.FileResolveConfigurations.Add(
                            relativeResolvedPath, 
                            new CarthageResolveOptions(
                                relativeResolvedPath, 
                                false));
                    }

                    // FileShouldNotBeResolved mirrors existResolved, so a Cartfile with a resolved
                    // sibling is recorded as NotNeed instead of being read.
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(
                        relativePath,
                        new CarthageResolveOptions(relativePath, false, existResolved));

                    // With no private file, privateManifestFile is empty, so this stays empty and
                    // the check below adds no entry.
                    var privateRelativePath = privateManifestFile
                        .Replace(baseDirectory, string.Empty)
                        .TrimStart(Path.DirectorySeparatorChar);

                    if (!string.IsNullOrWhiteSpace(privateRelativePath))
                    {
                        dependencyResolutionConfiguration.FileResolveConfigurations.Add(
                            privateRelativePath,
                            new CarthageResolveOptions(privateRelativePath, true));
                    }
                }
                catch (Exception ex)
                {
                    // Entries already added for this Cartfile before the failure stay in the
                    // configuration, and the loop moves on to the next manifest.
                    _logger.Warning($"Fail to add {manifest} to resolution", ex);
                }
            }

            // The configuration is fully built at this point, so the returned task carries no
            // pending work.
            return dependencyResolutionConfiguration.ToTask();
        }

        /// <summary>
        /// Only the file name part is compared, so Cartfile.resolved and Cartfile.private never
        /// match.
        /// </summary>
        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths
                .Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("Cartfile"));
        }

        /// <summary>
        /// Returns the full path of the Cartfile.private beside the manifest, or an empty string
        /// when the directory cannot be determined or the file is absent. Existence is checked
        /// through the injected file system.
        /// </summary>
        private string GetPrivateManifestFile(string manifestFileFullPath)
        {
            var directory = Path.GetDirectoryName(manifestFileFullPath);
            if (string.IsNullOrEmpty(directory))
            {
                return string.Empty;
            }

            var privatePath = Path.Combine(directory, "Cartfile.private");
            if (!_fileSystem.FileExists(privatePath))
            {
                return string.Empty;
            }

            _logger.Debug($"Found Cartfile.private: {privatePath}");
            return privatePath;
        }

        /// <summary>
        /// Works the same way for Cartfile.resolved; an empty result tells the caller that the
        /// Cartfile must be resolved itself.
        /// </summary>
        private string GetResolvedManifestFile(string manifestFileFullPath)
        {
            var directory = Path.GetDirectoryName(manifestFileFullPath);
            if (string.IsNullOrEmpty(directory))
            {
                return string.Empty;
            }

            var resolvedFilePath = Path.Combine(directory, "Cartfile.resolved");

            if (!_fileSystem.FileExists(resolvedFilePath))
            {
                return string.Empty;
            }

            _logger.Debug($"Found Cartfile.resolved: {resolvedFilePath}");
            return resolvedFilePath;
        }
    }
}

/*
 * Turns a scan's list of relative file paths into a Pip DependencyResolutionConfiguration.
 * GenerateResolveOptions times the run. Requirements files, plus the files they pull in through -r
 * lines (followed recursively), are registered first, then setuptools manifests. Each entry gets a
 * resolver name, an ignore flag and a Python version order looked up per directory from the scan
 * arguments. Both lists of paths are then handed to the manifest store together. The scan
 * arguments and cancellation token are read once in the constructor and shared by every step.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Pip
{
    internal abstract class PipResolveOptionsAnalyzerBase : IResolveOptionsAnalyzer
    {
        /// <summary>
        /// Key for the repository root in the directory-to-Python-version mapping, and the value
        /// GetParentDirectoryNameInConfig returns when no parent remains, which ends the wildcard
        /// walk.
        /// </summary>
        public const string RootConfigProjectPath = ".";
        public const string ProjectPathConfigWildCard = "*";
        public abstract bool IsQuickAnalyzer { get; }

        /// <summary>
        /// Only a line whose first space-separated token is exactly this, followed by another
        /// token, pulls in a further requirements file.
        /// </summary>
        private const string PipRecursiveFileOption = "-r";
        private readonly IFileSystem _fileSystem;
        private readonly IExecutionTimeCollector _executionTimeCollector;
        private readonly IScanArguments _scanArguments;
        private readonly IStoreManifestFiles _storeManifestFiles;
        private readonly CancellationTokenContext _cancellationToken;
        private readonly IExtendedLogger _logger;
        private readonly PipExecutionEnvironmentAnalyzer _executionEnvironmentAnalyzer;

        protected PipResolveOptionsAnalyzerBase(
            IFileSystem fileSystem,
            IExecutionTimeCollector executionTimeCollector,
            IScanArgumentsProvider scanArgumentsProvider,
            IStoreManifestFiles storeManifestFiles,
            IExtendedLogger logger,
            ICancellationTokenProvider cancellationTokenProvider,
            IFeatureFlagsProvider featureFlagsProvider)
        {
            _fileSystem = fileSystem;
            _executionTimeCollector = executionTimeCollector;
            // Scan arguments and the cancellation token are fetched once here and reused for every
            // file in every call.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _storeManifestFiles = storeManifestFiles;
            _logger = logger;
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
            _executionEnvironmentAnalyzer = new PipExecutionEnvironmentAnalyzer(_fileSystem, _logger, scanArgumentsProvider, featureFlagsProvider, cancellationTokenProvider);
        }

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            var telemetryInfo = new Dictionary<string, string> { { "PackageManager", "Pip" } };
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory), "ResolveOptionsAnalyzerPM", telemetryInfo);
        }

        private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            var config = new DependencyResolutionConfiguration();

            // Only partial-result scans probe the execution environment, taking the first one
            // reported (the type's default if none is found); full scans use the default
            // environment.
            var executionEnvironment = _scanArguments.ShouldResolvePartialResults ?
                (await _executionEnvironmentAnalyzer.GetExecutionEnvironment(relativeFilePaths, baseDirectory)).FirstOrDefault() :
                ExecutionEnvironment.Default;

            var requirementsFilesRelativePaths = await GenerateRequirementsResolveOptions(config, relativeFilePaths, _scanArguments, baseDirectory, executionEnvironment);
            IEnumerable<string> setupToolsFilesRelativePaths = await GenerateSetupToolsResolveOptions(config, relativeFilePaths, _scanArguments, baseDirectory, executionEnvironment);
            // The stored manifest list includes files that were skipped (a Poetry pyproject.toml)
            // or flagged as ignored, not just those that will be resolved.
            IEnumerable<string> resultingManifestFiles = requirementsFilesRelativePaths.Concat(setupToolsFilesRelativePaths);
            await _storeManifestFiles.Store(baseDirectory, _scanArguments, resultingManifestFiles);
            return config;
        }

        protected virtual async Task<IEnumerable<string>> GenerateRequirementsResolveOptions(
            DependencyResolutionConfiguration config,
            IEnumerable<string> relativeFilePaths,
            IScanArguments scanArguments,
            string baseDirectory,
            ExecutionEnvironment executionEnvironment)
        {
            var scanFilePattern = new ScanFilePattern();
            // Built-in requirements patterns come first, then any extra patterns the scan
            // arguments list under the key "pip" (the lowercased enum name), joined with commas
            // into one more pattern.
            scanFilePattern.AppendPatterns(Constants.PipRequirementsScanPattern);
            string lowerCaseName = nameof(DependencyType.Pip).ToLower();
            if (scanArguments.AdditionalManifestPatterns.TryGetValue(lowerCaseName, out var additionalPatterns))
            {
                scanFilePattern.AppendPatterns(new ScanFilePattern(string.Join(",", additionalPatterns)));
            }

            // This query is deferred, so it is filtered again each time it is enumerated below (in
            // the loop, in Contains and in Concat).
            var matchingFiles = relativeFilePaths.Where(p => scanFilePattern.IsMatchingAnyPattern(p));
            var referencedFiles = new List<string>();

            foreach (var relativeFilePath in matchingFiles)
            {
                AddToDependencyResolutionConfiguration(relativeFilePath, false, scanArguments, config, "PipRequirementsDependencyResolver");
                // Each matched file starts its own reference collection, so two files that both
                // contain -r base.txt each report base.txt.
                var referencedFilesResult = await CheckForReferencedFiles(relativeFilePath, baseDirectory);
                referencedFiles.AddRange(referencedFilesResult);
            }

            // Distinct collapses those repeats, and the filter drops files already registered as
            // matches, so no path is added twice. For example, if requirements.txt and dev.txt
            // both reference base.txt and base.txt also matches the pattern, nothing is left to
            // add here.
            referencedFiles = referencedFiles.Distinct().Where(f => !matchingFiles.Contains(f)).ToList();

            foreach (var referencedFile in referencedFiles)
            {
                AddToDependencyResolutionConfiguration(referencedFile, false, scanArguments, config, "PipRequirementsDependencyResolver");
            }

            return matchingFiles.Concat(referencedFiles);
        }

        protected virtual async Task<IEnumerable<string>> GenerateSetupToolsResolveOptions(
            DependencyResolutionConfiguration config,
            IEnumerable<string> relativeFilePaths,
            IScanArguments scanArguments,
            string baseDirectory,
            ExecutionEnvironment executionEnvironment)
        {
            // Setuptools manifests use only the fixed pattern; extra patterns from the scan
            // arguments do not apply here.
            IEnumerable<string> matchingFiles = relativeFilePaths.Where(p => Constants.PipSetupToolsScanPattern.IsMatchingAnyPattern(p));
            foreach (string relativeFilePath in matchingFiles)
            {
                bool shouldBeIgnored = false;

                // A pyproject.toml with a [tool.poetry] section is left out of the config entirely
                // but is still in the returned list; without that section it is registered for
                // pip.
                if (relativeFilePath.EndsWith("pyproject.toml", StringComparison.InvariantCultureIgnoreCase))
                {
                    var fullPath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
                    var lines = (await _fileSystem.ReadFileAsync(fullPath, _logger, _cancellationToken.ScanCombinedCancellationToken))
                        .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                        .ToList();

                    // FirstOrDefault yields null when no trimmed line starts with the header,
                    // which makes this true; a header indented with spaces still counts.
                    bool usePipOverPoetry = string.IsNullOrEmpty(lines.FirstOrDefault(s => s.Trim().StartsWith("[tool.poetry]")));
                    if (!usePipOverPoetry)
                    {
                        continue;
                    }
                }
                else if (relativeFilePath.EndsWith("setup.py", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A setup.py beside a matched pyproject.toml is flagged as ignored:
                    // app/setup.py looks for app/pyproject.toml. The check uses the matched paths,
                    // not whether that pyproject.toml was kept, and Replace swaps every occurrence
                    // of setup.py in the path.
                    shouldBeIgnored = matchingFiles.Contains(relativeFilePath.Replace("setup.py", "pyproject.toml"));
                }
                else if (relativeFilePath.EndsWith("setup.cfg", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A setup.cfg still gets a config entry, but it is always flagged as ignored.
                    shouldBeIgnored = true;
                }

                // The ignore flag becomes FileShouldNotBeResolved, which makes
                // PipSetupToolsDependencyResolver report the file as skipped instead of running
                // pip.
                AddToDependencyResolutionConfiguration(relativeFilePath, shouldBeIgnored, scanArguments, config, "PipSetupToolsDependencyResolver");
            }

            return matchingFiles;
        }

        /// <summary>
        /// This is overridable; the given version order replaces the default order that
        /// PipResolveOptions would otherwise carry.
        /// </summary>
        protected virtual PipResolveOptions ConfigurationFactory(bool shouldBeIgnored, string dependencyResolver, IEnumerable<PythonVersion> configuredPythonVersions)
        {
            return new PipResolveOptions(dependencyResolver, shouldBeIgnored)
            {
                VersionsByPriority = configuredPythonVersions,
            };
        }

        private bool FindWildCardConfig(string configProjectPath,
            IReadOnlyDictionary<string, PythonVersion> projectRelativePathsToPythonVersionsMapping, out PythonVersion configuredValue)
        {
            configuredValue = default;
            var path = configProjectPath;

            while (path != RootConfigProjectPath)
            {
                var wildCardConfigPath = path + "/" + ProjectPathConfigWildCard;
                if (projectRelativePathsToPythonVersionsMapping.TryGetValue(wildCardConfigPath, out configuredValue))
                {
                    return true;
                }

                // Each step either shortens the path or yields ".", so the loop always ends.
                path = GetParentDirectoryNameInConfig(path);
            }

            if (path == RootConfigProjectPath && projectRelativePathsToPythonVersionsMapping.TryGetValue(ProjectPathConfigWildCard, out configuredValue))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the text before the last platform separator, or "." when there is none or the
        /// result would be empty: with '/', "src/req.txt" gives "src" and "req.txt" gives ".".
        /// </summary>
        private string GetParentDirectoryNameInConfig(string path)
        {
            var lastDirectoryIndex = path.LastIndexOf(_fileSystem.Path.DirectorySeparatorChar);
            var result = lastDirectoryIndex < 0 ? string.Empty : path.Substring(0, lastDirectoryIndex);
            return string.IsNullOrEmpty(result) ? RootConfigProjectPath : result;
        }

        private void AddToDependencyResolutionConfiguration(string path, bool shouldBeIgnored, IScanArguments scanArguments, DependencyResolutionConfiguration config, string dependencyResolver)
        {
            var pythonVersions = GetConfiguredPythonVersions(path, scanArguments);
            config.FileResolveConfigurations.Add(path, ConfigurationFactory(shouldBeIgnored, dependencyResolver, pythonVersions));
        }

        /// <summary>
        /// An exact entry for the file's directory wins over any wildcard. A match pins a single
        /// version with no fallback: {"src": Python2} makes src/req.txt use only Python2, while
        /// unmapped paths keep Python3 then Python2.
        /// </summary>
        private IEnumerable<PythonVersion> GetConfiguredPythonVersions(string path, IScanArguments scanArguments)
        {
            var configProjectPath = GetParentDirectoryNameInConfig(path);
            var result = PipResolveOptions.DefaultVersionsByPriority;

            if (!scanArguments.ProjectRelativePathsToPythonVersionsMapping.TryGetValue(configProjectPath, out var configuredPythonVersion)
                && !FindWildCardConfig(configProjectPath, scanArguments.ProjectRelativePathsToPythonVersionsMapping, out configuredPythonVersion))
            {
                return result;
            }

            result = new[] { configuredPythonVersion };
            return result;
        }

        /// <summary>
        /// Collects the files pulled in by -r lines, depth first, sharing one collection across the
        /// recursion so each file is read once and reference cycles stop. The starting file is not
        /// seeded into the collection: if a.txt references b.txt and b.txt references a.txt, both
        /// come back, and the caller's filter drops a.txt.
        /// </summary>
        private async Task<ICollection<string>> CheckForReferencedFiles(string relativeFilePath, string baseDirectory, ICollection<string> referencedFileCollection = null)
        {
            ICollection<string> referencedFiles = referencedFileCollection ?? new List<string>();
            var fullPath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            var lines = (await _fileSystem.ReadFileAsync(fullPath, _logger, _cancellationToken.ScanCombinedCancellationToken))
                .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            foreach (var line in lines)
            {
                var lineSplits = line.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (lineSplits.Length <= 1 || !PipRecursiveFileOption.Equals(lineSplits[0]))
                {
                    continue;
                }

                var parentDirectoryNameInConfig = GetParentDirectoryNameInConfig(relativeFilePath);
                // The reference is resolved against the referencing file's directory under
                // baseDirectory and normalised, so ../ segments are collapsed before the
                // containment check.
                var referencedFilePath = GetFullPath(parentDirectoryNameInConfig, lineSplits[1], baseDirectory);
                var referencedRelativeFilePath = GetRelativePath(baseDirectory, referencedFilePath);

                // Paths that leave baseDirectory and files that do not exist are logged and
                // skipped without recursing.
                if (!IsWithinBaseDirectory(baseDirectory, referencedFilePath))
                {
                    var referencedPath = lineSplits[1];
                    _logger.Warning($"Referenced file is outside of the base directory: {referencedPath}", exception: null, new { referencedPath });
                    continue;
                }

                if (!_fileSystem.File.Exists(referencedFilePath))
                {
                    _logger.Warning($"Referenced file does not exist: {referencedRelativeFilePath}", exception: null, new { referencedRelativeFilePath });
                    continue;
                }

                if (referencedFiles.Contains(referencedRelativeFilePath))
                {
                    continue;
                }

                referencedFiles.Add(referencedRelativeFilePath);
                // The recursive call fills and returns this same collection.
                referencedFiles = await CheckForReferencedFiles(referencedRelativeFilePath, baseDirectory, referencedFiles);
            }

            return referencedFiles;
        }

        private string GetFullPath(string parentDirectoryNameInConfig, string referencedFilePath, string baseDirectory)
        {
            return _fileSystem.Path.GetFullPath(_fileSystem.Path.Combine(baseDirectory, parentDirectoryNameInConfig, referencedFilePath));
        }

        private bool IsWithinBaseDirectory(string baseDirectory, string fullPath)
        {
            // Trailing separators are trimmed and exactly one is appended, so "/repo" does not
            // accept "/repo2/x". An empty base means the current directory, and the ordinal
            // comparison is case-sensitive.
            var baseFullPath = _fileSystem.Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(_fileSystem.Path.DirectorySeparatorChar, _fileSystem.Path.AltDirectorySeparatorChar)
                + _fileSystem.Path.DirectorySeparatorChar;
            return fullPath.StartsWith(baseFullPath, StringComparison.Ordinal);
        }

        private string GetRelativePath(string baseDirectory, string filePath)
        {
            // Removes every occurrence of baseDirectory, then leading backslashes, then leading
            // slashes: base "/repo" with "/repo/src/base.txt" gives "src/base.txt".
            return filePath.Replace(baseDirectory, string.Empty).TrimStart('\\').TrimStart('/');
        }
    }
}

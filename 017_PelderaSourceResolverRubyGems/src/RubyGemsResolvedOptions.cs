/*
 * Defines the RubyGems resolve options and the analyzer that makes one options entry per Gemfile
 * found in a scan. The analyzer keeps only files named Gemfile and looks for a Gemfile.lock in the
 * same directory. It then records options keyed by the manifest's relative path. The whole pass
 * runs synchronously inside a timing collector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.BuildPipeline;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.RubyGems.LockFileProcessor;

namespace Peldera.SourceResolver.RubyGems
{
    /// <summary>
    /// Holds the absolute manifest path, the lock file path if one exists, and a flag. The base
    /// constructor ties these options to the RubyGems resolver by name.
    /// </summary>
    public sealed class RubyGemsResolveOptions : ResolveOptions
    {
        public string ManifestFile { get; }
        public string? LockFile { get; }
        /// <summary>
        /// True only when the analyzer found the manifest path equal to the lock path.
        /// </summary>
        public bool ManifestFileShouldNotBeResolved { get; }

        /// <summary>
        /// The lock file defaults to null, which means no Gemfile.lock was found.
        /// </summary>
        public RubyGemsResolveOptions(string manifestFile,
            string lockFile = null,
            bool shouldNotBeResolved = false)
            : base(DependencyType.Gem, nameof(RubyGemsDependencyResolver))
        {
            ManifestFile = manifestFile;
            LockFile = lockFile;
            ManifestFileShouldNotBeResolved = shouldNotBeResolved;
        }
    }

    public sealed class RubyGemsResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public RubyGemsResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        /// <summary>
        /// Times the whole analysis under the RubyGems module type.
        /// </summary>
        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory, IScanArguments scanArguments) =>
            await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
                "ResolveOptionsAnalyzer", ResolvingModuleType.RubyGems.ToString());

        private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory)
        {
            var resolutionConfiguration = new DependencyResolutionConfiguration();
            // Only files named exactly Gemfile, ignoring case, are kept; Gemfile.lock paths on
            // their own produce no entry.
            var manifests = GetManifests(relativeFilePaths);

            foreach (var manifest in manifests)
            {
                try
                {
                    var fullManifestPath = Path.Combine(baseDirectory, manifest);
                    // Null when there is no Gemfile.lock beside the manifest.
                    var lockPath = GetLockFilePath(fullManifestPath);
                    var shouldNotBeResolved = fullManifestPath == lockPath;
                    var options =
                        new RubyGemsResolveOptions(fullManifestPath, lockPath, shouldNotBeResolved);
                    // Keyed by the relative path as given, while the options hold the combined
                    // absolute path.
                    resolutionConfiguration.FileResolveConfigurations.Add(manifest, options);
                }
                catch (Exception e)
                {
                    // A failure for one manifest is logged, and the loop continues with the rest.
                    _logger.Warning($"Fail to add {manifest} to resolution", e);
                }
            }

            // Nothing here awaits, so the finished result is wrapped in a task.
            return resolutionConfiguration.ToTask();
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths) =>
            relativeFilePaths.Where(filePath =>
                Path.GetFileName(filePath).EqualsIgnoreCase("Gemfile"));

        private string? GetLockFilePath(string manifestFilePath)
        {
            // If the manifest path has no directory part, the empty-string fallback turns the
            // result into a bare "Gemfile.lock". For example, "/src/app/Gemfile" gives
            // "/src/app/Gemfile.lock".
            var lockFilePath = Path.Combine(Path.GetDirectoryName(manifestFilePath) ?? string.Empty, "Gemfile.lock");
            return !_fileSystem.FileExists(lockFilePath)
                ? null
                : lockFilePath;
        }
    }
}

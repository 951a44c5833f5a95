/*
 * Builds Bower resolve options for a scan. It keeps only the paths whose file name is bower.json,
 * ignoring case, and looks for a .bowerrc file for each one, first beside the manifest and then in
 * parent directories up to the scan's base directory. The path it finds, or an empty string, goes
 * into a BowerResolveOptions keyed by the manifest's relative path. The public entry point only
 * wraps this work in an execution-time measurement under the Bower module type.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public BowerResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)

        {
            _fileSystem = fileSystem;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, Infrastructure.ScanArgumentsConfiguration.IScanArguments scanArguments)
        {
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
                "ResolveOptionsAnalyzer", PackageManagersDomain.ResolvingModuleType.Bower.ToString());
        }

        /// <summary>
        /// The work is synchronous file checks; the finished configuration is returned as a
        /// completed task.
        /// </summary>
        private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
        {
            var response = new DependencyResolutionConfiguration();
            var manifestFiles = GetManifestFiles(relativeFilePaths);
            foreach (var manifestFile in manifestFiles)
            {
                // Each manifest has its own try block, so a failure is logged and that manifest is
                // skipped while the others still get options.
                try
                {
                    // Absolute directory of the manifest; for example, base /repo and
                    // a/b/bower.json give /repo/a/b.
                    var absolutePath = Path.GetDirectoryName(Path.Combine(baseDirectory, manifestFile));
                    _logger.Debug("Found bower manifest: " + manifestFile);
                    response.FileResolveConfigurations.Add(manifestFile,
                        new BowerResolveOptions(GetConfigFile(absolutePath, baseDirectory))
                    );
                }
                catch (Exception ex)
                {
                    _logger.Warning("Fail to add " + manifestFile + " to resolution", ex);
                }
            }

            return response.ToTask();
        }

        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            // Matches on file name only, ignoring case, so lib/Bower.JSON counts but
            // bower.json.bak does not.
            return relativeFilePaths
                .Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("bower.json"));
        }

        private string GetConfigFile(string manifestFileDir, string baseDirectory)
        {
            var configFilePath = GetConfigFileFromSameDirectory(manifestFileDir);

            // An empty result means no .bowerrc sits beside the manifest, so the search moves to
            // parent directories.
            if (string.IsNullOrEmpty(configFilePath))
            {
                configFilePath = GetConfigFileUpwardsDirectoryTree(manifestFileDir, baseDirectory);
            }

            return configFilePath;
        }

        private string GetConfigFileFromSameDirectory(string manifestFileDir)
        {
            var bowerrcPath = Path.Combine(manifestFileDir, ".bowerrc");
            if (!_fileSystem.FileExists(bowerrcPath))
            {
                return string.Empty;
            }

            _logger.Debug("Found bower config: " + bowerrcPath);
            return bowerrcPath;
        }

        /// <summary>
        /// Walks upward from the manifest directory and checks each level for .bowerrc, stopping
        /// after the base directory. For example, /repo/a/b with base /repo checks /repo/a/b,
        /// /repo/a and /repo, then returns empty. The stop test is an exact string match, so if the
        /// base is never matched, the walk ends only when no parent is left.
        /// </summary>
        private string GetConfigFileUpwardsDirectoryTree(string manifestFileDir, string baseDirectory)
        {
            Ensure.NotNullOrEmpty("baseDirectory", baseDirectory);

            while (true)
            {
                // A null or empty directory means the walk has gone past the top level, so no
                // config is returned.
                if (string.IsNullOrEmpty(manifestFileDir))
                {
                    return string.Empty;
                }

                var bowerrcPath = Path.Combine(manifestFileDir, ".bowerrc");
                if (_fileSystem.FileExists(bowerrcPath))
                {
                    _logger.Debug("Found bower config: " + bowerrcPath);
                    return bowerrcPath;
                }

                if (baseDirectory.Equals(manifestFileDir))
                {
                    return string.Empty;
                }

                // The trailing separator is trimmed first so GetDirectoryName returns the real
                // parent: /repo/a/ becomes /repo/a and then /repo.
                manifestFileDir = Path.GetDirectoryName(manifestFileDir.TrimEnd(Path.DirectorySeparatorChar));
            }
        }
    }
}

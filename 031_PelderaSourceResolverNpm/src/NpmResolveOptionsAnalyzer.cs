/*
 * Builds one DependencyResolutionConfiguration from the scanned npm files. Each package.json gets
 * its own NpmResolveOptions, built from the executor's package-lock setting, lerna.json, the
 * manifest's workspaces field and yarn.lock. Manifests nested under a hoisted Lerna root, or under
 * a workspace root that has a yarn.lock, go into IgnoreFiles and get no options. Lock and
 * shrinkwrap files are then added with plain npm options. The whole run is timed by the execution
 * time collector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Newtonsoft.Json;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.Infra;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private const string LernaJsonFileName = "lerna.json";
        private const string YarnLockFileName = "yarn.lock";

        private readonly INpmCommandExecutor _npmCommandExecutor;
        private readonly IConfigurationFileProvider _configurationFileProvider;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        public NpmResolveOptionsAnalyzer(INpmCommandExecutor npmCommandExecutor, IConfigurationFileProvider configurationFileProvider,
            IJsonFileParser jsonFileParser, IFileSystem fileSystem, IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)
        {
            _npmCommandExecutor = npmCommandExecutor;
            _configurationFileProvider = configurationFileProvider;
            _jsonFileParser = jsonFileParser;
            _fileSystem = fileSystem;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        /// <summary>
        /// Wraps the real analysis so its duration is recorded under "ResolveOptionsAnalyzer" for
        /// the Npm module type.
        /// </summary>
        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
        {
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory, scanArguments),
                "ResolveOptionsAnalyzer",
                ResolvingModuleType.Npm.ToString());
        }

        private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            // Looked up once and passed to every manifest's options.
            var npmConfigurationFilePath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, ".npmrc");

            // Sorting by path length puts shorter, and so shallower, manifests first. For example,
            // "package.json" (12 characters) is handled before "packages/a/package.json". A root
            // is therefore seen before the manifests it may exclude.
            var packageJsons = relativeFilePaths.Where(path => Path.GetFileName(path).ToLower().EqualsIgnoreCase("package.json")).OrderBy(x => x.Length).ToList();

            var currentPackageJson = string.Empty;
            // Every path through the loop body removes at least the current manifest, so the list
            // shrinks and the loop ends.
            while (packageJsons.Any())
            {
                try
                {
                    currentPackageJson = packageJsons.First();
                    // Installation is only chosen when partial results are not requested and the
                    // executor returns false for the package-lock setting in the manifest's
                    // directory.
                    var installDependencies = !scanArguments.ShouldResolvePartialResults && !await _npmCommandExecutor.GetPackageLockConfigValue("npm", Path.Combine(baseDirectory, Path.GetDirectoryName(currentPackageJson) ?? string.Empty));
                    var potentialLernaConfigPath = Path.Combine(Path.GetDirectoryName(currentPackageJson) ?? string.Empty, LernaJsonFileName);
                    // lerna.json counts only if it is in the scanned file list, compared without
                    // regard to case, not merely present on disk.
                    var existsLernaJsonInSameDirectory = relativeFilePaths.Any(x => potentialLernaConfigPath.EqualsIgnoreCase(x));
                    var lernaHoist = existsLernaJsonInSameDirectory && scanArguments.ShouldUseHoistFlagWhenUseLerna;
                    // Parses the manifest. Invalid JSON surfaces as InvalidFileException and is
                    // caught below.
                    var withSetupWorkspaces = ExistsWorkspaces(Path.Combine(baseDirectory, currentPackageJson));


                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(currentPackageJson,
                        new NpmResolveOptions(installDependencies, existsLernaJsonInSameDirectory, lernaHoist, withSetupWorkspaces, npmConfigurationFilePath));

                    // Removed before the exclusion step, so later filtering works on the manifests
                    // still waiting.
                    packageJsons.Remove(currentPackageJson);

                    // && binds tighter than ||, so this reads as (Lerna with hoisting) or
                    // (workspaces plus a yarn.lock beside this manifest).
                    if (existsLernaJsonInSameDirectory && scanArguments.ShouldUseHoistFlagWhenUseLerna
                        || (withSetupWorkspaces && ExistsYarnLockInDirectory(Path.Combine(baseDirectory, Path.GetDirectoryName(currentPackageJson) ?? string.Empty))))
                    {
                        // When the current manifest is at the base directory, its directory is
                        // empty and IsSameOrSubdirectory returns true. Every remaining manifest is
                        // then ignored.
                        var subdirectoryPackageJsons = packageJsons.Where(x => !x.EqualsIgnoreCase(currentPackageJson))
                            .Where(x => IsSameOrSubdirectory(Path.GetDirectoryName(x) ?? String.Empty, Path.GetDirectoryName(currentPackageJson) ?? string.Empty))
                            .ToList();

                        // Nested manifests are recorded as ignored and dropped from the queue, so
                        // they never get their own options.
                        dependencyResolutionConfiguration.IgnoreFiles.AddRange(subdirectoryPackageJsons);
                        //Exclude the Lerna Hoisted Config File from resolution
                        foreach (var subdirectoryPackageJson in subdirectoryPackageJsons)
                        {
                            packageJsons.Remove(subdirectoryPackageJson);
                        }

                        continue;
                    }
                }
                catch (InvalidFileException e)
                {
                    // Removing the failed manifest keeps the loop moving. If it was already
                    // removed, Remove simply returns false.
                    packageJsons.Remove(currentPackageJson);
                    _logger.Warning(e.Message, e);
                }
                catch (Exception e)
                {
                    packageJsons.Remove(currentPackageJson);

                    _logger.Warning($"Fail to add {currentPackageJson} to resolution", e);
                }
            }


            // Lock files skip the ignore logic, so even those under a hoisted root get options.
            var lockfiles = relativeFilePaths.Where(path =>
                                     Path.GetFileName(path).ToLower().EqualsIgnoreCase("package-lock.json")
                                             || Path.GetFileName(path).ToLower().EqualsIgnoreCase("npm-shrinkwrap.json"))
                                 .ToList();


            foreach (var lockFilePath in lockfiles)
            {
                // A plain ResolveOptions, not NpmResolveOptions, so no install, Lerna or workspace
                // settings apply.
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(lockFilePath, new ResolveOptions(DependencyType.Npm, "NpmDependencyResolver"));
            }

            return dependencyResolutionConfiguration;
        }


        /// <summary>
        /// Returns true when the parsed manifest has any workspaces value, and false when the
        /// parser returns null.
        /// </summary>
        private bool ExistsWorkspaces(string packageJsonPath)
        {
            try
            {
                var document = _jsonFileParser.Parse<PackageJsonDto>(packageJsonPath);
                return document?.Workspaces != null;
            }
            catch (JsonException ex)
            {
                // Only JSON errors are wrapped. Other failures propagate to the caller's generic
                // catch.
                throw new InvalidFileException($"File {packageJsonPath} is not a valid Json",
                    ResolvingModuleType.Npm, String.Empty, $"File {packageJsonPath} could not be deserialized as a dynamic json", ex.ToString());
            }
        }

        private static bool IsSameOrSubdirectory(string directory, string parentDirectory)
        {
            // Trailing separators are trimmed so "a/" and "a" compare alike. An empty parent means
            // the base directory, which contains everything.
            var parent = parentDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (parent.Length == 0)
            {
                return true;
            }

            // Matching stops at a separator boundary. Parent "packages" matches "packages" and
            // "packages/a", but not "packages2/a".
            return directory.Equals(parent)
                   || directory.StartsWith(parent + Path.DirectorySeparatorChar)
                   || directory.StartsWith(parent + Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Unlike lerna.json, yarn.lock is checked on disk through the file system abstraction
        /// rather than in the scanned list.
        /// </summary>
        private bool ExistsYarnLockInDirectory(string pathDirectory)
        {
            return _fileSystem.FileExists(Path.Combine(pathDirectory, YarnLockFileName));
        }
    }
}

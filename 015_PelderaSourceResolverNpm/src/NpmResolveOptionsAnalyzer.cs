/*
 * Builds one options entry per package.json in a scan and decides which nested manifests to skip.
 * Paths are handled shortest first, so a parent directory's manifest comes before those beneath
 * it. A manifest that uses Lerna with hoisting, or that declares Yarn workspaces, claims every
 * later manifest in or under its directory: they go into IgnoreFiles and leave the queue. A
 * failure on one manifest is logged and that manifest is dropped, while the loop goes on with the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private const string LernaJsonFileName = "lerna.json";

        private readonly INpmCommandExecutor _npmCommandExecutor;
        private readonly IConfigurationFileProvider _configurationFileProvider;
        private readonly IExtendedLogger _logger;

        public NpmResolveOptionsAnalyzer(
            INpmCommandExecutor npmCommandExecutor,
            IConfigurationFileProvider configurationFileProvider,
            IExtendedLogger logger
        )
        {
            _npmCommandExecutor = npmCommandExecutor;
            _configurationFileProvider = configurationFileProvider;
            _logger = logger;
        }

        /// <summary>
        /// Takes paths relative to baseDirectory; the .npmrc path is looked up once and shared by
        /// every manifest's options.
        /// </summary>
        public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments
        )
        {
            var config = new DependencyResolutionConfiguration();
            string npmConfigurationFilePath = _configurationFileProvider.GetConfigurationFilePath(
                baseDirectory,
                ".npmrc"
            );
            // A nested manifest's path always extends its parent's directory, so sorting by length
            // puts "web/package.json" before "web/app/package.json".
            List<string> packageJsons = relativeFilePaths
                .Where(path => Path.GetFileName(path).ToLower().EqualsIgnoreCase("package.json"))
                .OrderBy(x => x.Length)
                .ToList();
            var currentPackageJson = string.Empty;
            while (packageJsons.Any())
            {
                try
                {
                    // The loop ends only because each pass, including both catch blocks, removes
                    // at least this first entry.
                    currentPackageJson = packageJsons.First();
                    string pathToProject = Path.Combine(
                        baseDirectory,
                        Path.GetDirectoryName(currentPackageJson) ?? string.Empty
                    );
                    var potentialLernaConfigPath = Path.Combine(
                        Path.GetDirectoryName(currentPackageJson) ?? string.Empty,
                        LernaJsonFileName
                    );
                    // True only when partial results are off and npm's package-lock setting is not
                    // "true". If npm fails to report that setting, it throws and the general catch
                    // drops this manifest.
                    bool useNpmLock =
                        !scanArguments.ShouldResolvePartialResults &&
                        !await _npmCommandExecutor.GetPackageLockConfigValue("npm", pathToProject);
                    // The lerna.json is looked for beside the manifest, so "web/package.json"
                    // gives "web/lerna.json", compared case-insensitively with the scanned paths.
                    bool useLerna = relativeFilePaths.Any(x =>
                        potentialLernaConfigPath.EqualsIgnoreCase(x)
                    );
                    bool lernaHoist = useLerna && scanArguments.ShouldUseHoistFlagWhenUseLerna;
                    // Reads the manifest from disk. Invalid JSON throws InvalidFileException, so
                    // no options are added for this file.
                    bool isYarnWorkspacesProject = IsYarnWorkspacesProject(
                        Path.Combine(baseDirectory, currentPackageJson)
                    );
                    config.FileResolveConfigurations.Add(
                        currentPackageJson,
                        new NpmResolveOptions(useNpmLock, useLerna, lernaHoist, npmConfigurationFilePath)
                    );
                    // Removed before pruning, so the manifest can never claim itself.
                    packageJsons.Remove(currentPackageJson);
                    if ((useLerna && lernaHoist) || isYarnWorkspacesProject)
                    {
                        // The directory test matches whole path segments, so "app" does not catch
                        // siblings such as "app2/package.json".
                        var toRemove = packageJsons
                            .Where(x => !x.EqualsIgnoreCase(currentPackageJson))
                            .Where(x =>
                            {
                                string rootDirectory = Path.GetDirectoryName(currentPackageJson) ?? string.Empty;
                                string directory = Path.GetDirectoryName(x) ?? string.Empty;
                                // An empty root means the manifest sits in baseDirectory, so every
                                // remaining manifest is ignored; with root "web",
                                // "web/app/package.json" has directory "web/app" and is caught by
                                // the prefix test.
                                return rootDirectory.Length == 0 ||
                                    directory.Equals(rootDirectory) ||
                                    directory.StartsWith(rootDirectory + Path.DirectorySeparatorChar);
                            })
                            .ToList();
                        // Ignored manifests get no options of their own, because they also leave
                        // the queue.
                        config.IgnoreFiles.AddRange(toRemove);
                        foreach (string ignoreFilePath in toRemove)
                        {
                            packageJsons.Remove(ignoreFilePath);
                        }
                    }
                }
                catch (InvalidFileException ex)
                {
                    // Invalid manifests are only warned about, while other failures below are
                    // logged as errors with the exception.
                    packageJsons.Remove(currentPackageJson);
                    _logger.Warning(ex.Message);
                    continue;
                }
                catch (Exception ex)
                {
                    packageJsons.Remove(currentPackageJson);
                    _logger.Error(
                        $"Fail to add {currentPackageJson} to resolution",
                        ex
                    );
                    continue;
                }
            }

            return config;
        }

        /// <summary>
        /// Returns false for a missing file, throws InvalidFileException for text that is not JSON,
        /// and otherwise reports whether a top-level "workspaces" key is present.
        /// </summary>
        private bool IsYarnWorkspacesProject(string packageJsonPath)
        {
            if (!File.Exists(packageJsonPath))
            {
                return false;
            }

            // Lowercasing the whole text lets "Workspaces" in any letter case match, but it also
            // lowercases every value.
            string json = File.ReadAllText(packageJsonPath).ToLower();
            try
            {
                dynamic obj = JsonConvert.DeserializeObject<object>(json);

                // An empty file deserializes to null and yields false; the key counts whatever its
                // value is.
                return obj?.SelectToken("workspaces") != null;
            }
            catch (JsonException ex)
            {
                throw new InvalidFileException(
                    $"File {packageJsonPath} is not a valid Json",
                    ResolvingModuleType.Npm,
                    string.Empty,
                    $"File {packageJsonPath} could not be deserialized as a dynamic json",
                    ex.ToString()
                );
            }
        }
    }
}

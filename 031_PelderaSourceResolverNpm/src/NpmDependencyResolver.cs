/*
 * Resolves an npm package.json into a dependency graph and records the outcome in a shared
 * dependency resolution service. Each call resets that service, checks that the manifest is an npm
 * one and that npm is installed, then temporarily edits the sibling .npmrc: it can strip lines
 * with unresolvable environment variables and can write proxy settings. It then runs the standard
 * npm service, and runs a partial-results fallback service if the standard run failed in certain
 * ways. After that it restores .npmrc. The tree walk flattens npm list output into nodes keyed by
 * name and version, merges their flags, and only then registers every node and its child links
 * with the service.
 */
using Autofac.Features.Indexed;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Extensions;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Proxy;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Newtonsoft.Json;
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Package = Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.Package;

namespace Peldera.SourceResolver.Npm
{
    /// <summary>
    /// Holds no per-file state of its own; status, message and collected dependencies all live in
    /// the injected resolution service, which later steps read back.
    /// </summary>
    public sealed class NpmDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// A package.json with this file beside it, and with neither npm lock file beside it, is
        /// treated as a yarn project and skipped.
        /// </summary>
        private const string YarnLockFileName = "yarn.lock";
        private readonly IDependencyResolutionService _dependencyResolutionService;
        /// <summary>
        /// Keyed service used only by the fallback path; the standard path uses _npmService, which
        /// is also used for the install check and the .npmrc probe.
        /// </summary>
        private readonly INpmService _npmPartialResultsFallbackService;
        private readonly INpmCommandExecutor _npmCommandExecutor;
        private readonly ILernaCommandExecutor _lernaCommandExecutor;
        private readonly INpmProxyBuilder _proxyBuilder;
        /// <summary>
        /// Read once at construction; ShouldResolvePartialResults, Proxies and
        /// ShouldUseNewTreeStructure are then consulted on every resolution.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly INpmService _npmService;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly IExecutionTimeCollector _executionTimeCollector;

        /// <summary>
        /// Both keys, "NpmPartialResultFallbackService" and "NpmService", must be registered in the
        /// Autofac keyed index for construction to succeed.
        /// </summary>
        public NpmDependencyResolver(IIndex<string, INpmService> npmServices,
            IScanArgumentsProvider scanArgumentsProvider,
            INpmCommandExecutor npmCommandExecutor,
            ILernaCommandExecutor lernaCommandExecutor,
            IDependencyResolutionService dependencyResolutionService,
            IFileSystem fileSystem,
            INpmProxyBuilder proxyBuilder,
            IExtendedLogger logger,
            IExecutionTimeCollector executionTimeCollector)
        {
            _npmPartialResultsFallbackService = npmServices["NpmPartialResultFallbackService"];
            _dependencyResolutionService = dependencyResolutionService;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _npmService = npmServices["NpmService"];
            _npmCommandExecutor = npmCommandExecutor;
            _lernaCommandExecutor = lernaCommandExecutor;
            _proxyBuilder = proxyBuilder;
            _fileSystem = fileSystem;
            _logger = logger;
            _executionTimeCollector = executionTimeCollector;
        }

        /// <summary>
        /// Runs the same Resolve as ResolveDependenciesNewTree, only inside a span labelled "old
        /// tree"; the tree shape actually returned is chosen in EndDependencyResolution by a scan
        /// argument.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            return await _logger.CaptureSpanAsync(spanName: $"File: {relativeFilePath}",
                action: () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
                mainMethod: $"{nameof(NpmDependencyResolver)}: old tree");
        }

        /// <summary>
        /// Same work as ResolveDependencies with a different parameter order and span label; the
        /// returned tree shape does not depend on which entry point is called.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            return await _logger.CaptureSpanAsync(spanName: $"File: {relativeFilePath}",
                action: () => Resolve(scope, resolveOptions, baseDirectory, relativeFilePath),
                mainMethod: $"{nameof(NpmDependencyResolver)}: new tree");
        }

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            // The inner metadata scope is disposed when Resolve returns, on every path including
            // the early prerequisite return.
            using var internalScope = scope.StartNewScope(nameof(NpmDependencyResolver));
            // Clearing first keeps dependencies and status from a previously resolved manifest out
            // of this file's result.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Npm);
            // A skipped file or missing npm returns right away, before .npmrc is read or touched,
            // so no restore is needed on that path.
            var preRequisitesStatus = await CheckPreRequisitesStatus(baseDirectory, relativeFilePath);
            if (preRequisitesStatus != DependencyResolverStatus.Succeed)
            {
                _dependencyResolutionService.SetDependencyResolverStatus(preRequisitesStatus);
                return EndDependencyResolution();
            }

            // The .npmrc next to package.json is the one npm reads for this project; the
            // empty-string default covers a null directory name, and .npmrc is then looked up
            // relative to the working directory.
            var manifestFileLocation = Path.GetDirectoryName(Path.Combine(baseDirectory, relativeFilePath)) ?? string.Empty;
            var configFile = Path.Combine(manifestFileLocation, ".npmrc");
            // Captured before the try so the finally block can put back the exact text after
            // env-var cleaning or proxy writing.
            var configFileOriginalContent = await _fileSystem.ReadFileAsync(configFile);

            try
            {
                // if partial result fallback feature is on we need to clean env vars due to an npm issue that fails
                // when trying to do npm ci or build package-lock with invalid env vars
                if (_scanArguments.ShouldResolvePartialResults && _fileSystem.FileExists(configFile))
                {
                    await CleanEnvVarsIfNonExisting(manifestFileLocation, configFile);
                }

                if (!_scanArguments.Proxies.IsNullOrEmpty())
                {
                    await BuildProxies(configFile);
                }

                // The last argument distinguishes the timed standard run (false) from the fallback
                // run (true).
                await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                    () => TryResolveDependenciesNewTree(_npmService, baseDirectory, relativeFilePath, resolveOptions),
                    "DependencyResolver",
                    relativeFilePath,
                    ResolvingModuleType.Npm.ToString(),
                    false);

                // Only a general exception or an npm v7 prerequisite failure triggers the
                // fallback; statuses such as Lerna_PackageManagerNotFound or a
                // PackageManagerException status are kept as they are.
                var shouldRunFallback = _dependencyResolutionService.GetDependencyResolverStatus() is
                    DependencyResolverStatus.General_Exception or DependencyResolverStatus.Npm_PrerequisiteExceptionV7;

                if (_scanArguments.ShouldResolvePartialResults && shouldRunFallback)
                {
                    await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                        () => TryFallback(resolveOptions, baseDirectory, relativeFilePath),
                        "DependencyResolver",
                        relativeFilePath,
                        ResolvingModuleType.Npm.ToString(),
                        true);
                }
            }
            finally
            {
                // return the config file to its original
                if (_fileSystem.FileExists(configFile) &&
                    (_scanArguments.ShouldResolvePartialResults || !_scanArguments.Proxies.IsNullOrEmpty()))
                {
                    // Restores only under the same settings that could have made BuildProxies or
                    // CleanEnvVarsIfNonExisting edit the file, and only when the file exists at
                    // this point.
                    _fileSystem.RestoreContent(configFile, configFileOriginalContent);
                }
            }

            // Builds the result from whatever the service holds, whichever of the standard or
            // fallback runs set it last.
            return EndDependencyResolution();
        }

        /// <summary>
        /// Re-runs the tree walk with the fallback service, which first resets status to Succeed,
        /// then adds package.json's declared packages as potential private packages. If the rerun
        /// succeeded or collected any dependency, the status becomes Npm_FilesIgnoredSilentlyV7 so
        /// the scan counts as partial; otherwise the rerun's failure status is kept.
        /// </summary>
        private async Task<bool> TryFallback(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            _logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");
            await TryResolveDependenciesNewTree(_npmPartialResultsFallbackService, baseDirectory, relativeFilePath, resolveOptions);
            await CreatePotentialPrivatePackages(baseDirectory, relativeFilePath);

            var isShouldBeConsideredFullScan =
                _dependencyResolutionService.GetDependencyResolverStatus() == DependencyResolverStatus.Succeed ||
                _dependencyResolutionService.HasDependencies();
            _dependencyResolutionService.SetDependencyResolverStatus(isShouldBeConsideredFullScan
                ? DependencyResolverStatus.Npm_FilesIgnoredSilentlyV7
                : _dependencyResolutionService.GetDependencyResolverStatus());
            
            // Returns true whatever the outcome; the real result is carried by the service status.
            return true;
        }

        /// <summary>
        /// Reads the raw manifest rather than npm output, so it works even when npm failed. For
        /// {"dependencies":{"a":"^1.0.0"}} it yields Package("a","^1.0.0") with an empty dev list.
        /// </summary>
        private async Task CreatePotentialPrivatePackages(string baseDirectory, string relativeFilePath)
        {
            var raw = await _fileSystem.ReadFileAsync(Path.Combine(baseDirectory, relativeFilePath));
            if (string.IsNullOrWhiteSpace(raw))
            {
                // A blank or unreadable manifest adds no potential private packages.
                return;
            }

            var packageJson = JsonConvert.DeserializeObject<PackageJsonDto>(raw);
            // A JSON null document makes both sequences null, and that is how they are passed on;
            // a missing section becomes an empty sequence through EmptyIfNull.
            IEnumerable<Package>? dependencies = packageJson?.Dependencies.EmptyIfNull().Select(x => new Package(x.Key, x.Value));
            IEnumerable<Package>? devDependencies = packageJson?.DevDependencies.EmptyIfNull().Select(x => new Package(x.Key, x.Value));
            _dependencyResolutionService.AddPotentialPrivatePackage(dependencies, devDependencies);
        }

        /// <summary>
        /// Returns false only when lerna is required but not installed; every other outcome,
        /// including caught failures, returns true with the result described by status and message.
        /// </summary>
        private async Task<bool> TryResolveDependenciesNewTree(INpmService service, string baseDirectory,
            string relativeFilePath, ResolveOptions resolveOptions)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            // Resetting to Succeed with an empty message means a failure left by the standard run
            // does not survive into a fallback run that succeeds.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Succeed);
            _dependencyResolutionService.SetMessage(string.Empty);
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // Fails fast if the caller passed options for another package manager, so the
            // null-conditional accesses below only guard against null options.
            Ensure.That("resolveOptions is not NpmResolveOptions", resolveOptions is NpmResolveOptions);
            var npmResolveConfiguration = resolveOptions as NpmResolveOptions;

            var npmVersion = await service.NpmVersion(_npmCommandExecutor);
            // <Node_ID, (ID, Package)>
            var allDependencies = new Dictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)>();
            var workingDirectory = Path.GetDirectoryName(fullFilePath);

            try
            {
                // Lerna is honoured only for npm 6 and older; with npm 7 or newer, UseLerna is
                // ignored and a package lock is generated as usual.
                if (npmVersion.Major is <= 6)
                {
                    if (npmResolveConfiguration?.UseLerna is true)
                    {
                        if (!await _lernaCommandExecutor.IsInstalled())
                        {
                            // Sets the status and returns before any tree is generated, so the
                            // service holds no dependencies for this run.
                            _dependencyResolutionService.SetDependencyResolverStatus(
                                DependencyResolverStatus.Lerna_PackageManagerNotFound);
                            return false;
                        }

                        await RunLernaService(fullFilePath, workingDirectory, npmResolveConfiguration.LernaHoist);
                    }
                    else
                    {
                        await GeneratePackageLock(fullFilePath, workingDirectory, service,
                            npmResolveConfiguration?.InstallDependencies is true, npmResolveConfiguration?.Workspaces is true,
                            npmResolveConfiguration?.ConfigFileFullPath);
                    }
                }
                else
                {
                    await GeneratePackageLock(fullFilePath, workingDirectory, service,
                        npmResolveConfiguration?.InstallDependencies is true, npmResolveConfiguration?.Workspaces is true, npmResolveConfiguration?.ConfigFileFullPath);
                }
            

                var isSignaturesVerified = false;
                // Signature checking runs only from npm 8.15 on: 8.14 gives false, while 8.15 and
                // 9.0 ask the service. The result applies to every node of this run.
                if (npmVersion.Major > 8 || (npmVersion.Major == 8 && npmVersion.Minor >= 15))
                {
                    isSignaturesVerified = await service.IsSignaturesVerified(_npmCommandExecutor, workingDirectory);
                }

                // The listing is passed on directly, so the recursive walk does not call npm list
                // a second time.
                var npmDependencyTree = await service.GenerateDependencyTree(_npmCommandExecutor, workingDirectory, npmResolveConfiguration?.Workspaces is true);
                await ResolveDependenciesRecursivelyNewTree(service, workingDirectory, npmDependencyTree,
                    allDependencies, npmResolveConfiguration?.Workspaces is true, isSignaturesVerified);
                
                // The dictionary also holds transitive nodes, so it is usually larger; it falls
                // short of the top-level count only when entries are dropped as missing or
                // versionless, or collapse onto the same name:version. For example, 5 top-level
                // entries against 4 nodes gives Npm_FilesIgnoredSilentlyV7.
                _dependencyResolutionService.SetDependencyResolverStatus(npmDependencyTree.Dependencies.Count > allDependencies.Count
                    ? DependencyResolverStatus.Npm_FilesIgnoredSilentlyV7
                    : DependencyResolverStatus.Succeed);
            }
            catch (PackageManagerException be)
            {
                be.Log(_logger);
                // A package manager exception carries its own status, so the fallback runs only if
                // that status is one of the two checked in Resolve.
                _dependencyResolutionService.SetDependencyResolverStatus(be.Status);
                _dependencyResolutionService.SetMessage($"Npm package manager failed - {be.Message}");
            }
            catch (Exception e)
            {
                _logger.Warning("NpmDependencyResolver failed.", e);
                // Any other exception maps to General_Exception, one of the statuses that lets
                // Resolve run the fallback when partial results are enabled.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.General_Exception);
                _dependencyResolutionService.SetMessage($"NpmDependencyResolver failed - {e.Message}");
            }

            return true;
        }

        /// <summary>
        /// Probes npm configuration for the project. Only a PrerequisiteException whose error
        /// contains "Failed to replace env in config" leads to a rewrite: every .npmrc line
        /// containing "${" is dropped, such as "_authToken=${TOKEN}". Other prerequisite errors are
        /// only logged, and exceptions of other types propagate out of Resolve after the finally
        /// block restores the file.
        /// </summary>
        private async Task CleanEnvVarsIfNonExisting(string workingDirectory, string npmRcFile)
        {
            try
            {
                await _npmService.GetPackageLockConfigValue(_npmCommandExecutor, workingDirectory);
            }
            catch (PrerequisiteException e)
            {
                _logger.Warning("Could not get configuration values from .npmrc config file");
                if (e.Error.Contains("Failed to replace env in config"))
                {
                    _logger.Debug("Cleaning environment variables from .npmrc config file");
                    var validLines = (await _fileSystem.ReadAllLinesAsync(npmRcFile)).Where(line => !line.Contains("${"));
                    await _fileSystem.WriteLinesAsync(npmRcFile, validLines);
                }
            }
        }

        /// <summary>
        /// Replaces rather than appends proxy settings. Every existing line containing "proxy=" is
        /// removed, which also covers "https-proxy=" and any other key ending that way, and blank
        /// lines are dropped by the split. Given "registry=R" and "proxy=OLD" plus an HTTP proxy P,
        /// the file becomes "registry=R" and "proxy=P".
        /// </summary>
        private async Task BuildProxies(string npmRcFile)
        {
            var (httpProxy, httpsProxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            if (string.IsNullOrEmpty(httpProxy) && string.IsNullOrEmpty(httpsProxy))
            {
                // When the builder yields neither proxy, .npmrc is left untouched and is not
                // created.
                return;
            }

            Ensure.NotNullOrEmpty(nameof(npmRcFile), npmRcFile);
            var proxiesToAdd = new List<string>();

            if (!string.IsNullOrEmpty(httpProxy))
            {
                proxiesToAdd.Add($"proxy={httpProxy}");
            }

            if (!string.IsNullOrEmpty(httpsProxy))
            {
                proxiesToAdd.Add($"https-proxy={httpsProxy}");
            }

            if (_fileSystem.FileExists(npmRcFile))
            {
                var fileLines = (await _fileSystem.ReadFileAsync(npmRcFile))
                    .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.Contains("proxy="));
                await _fileSystem.WriteFileAsync(npmRcFile, string.Join(Environment.NewLine, fileLines.Concat(proxiesToAdd).ToArray()));
            }
            else
            {
                // With no existing .npmrc, a new file is created holding only the proxy lines.
                await _fileSystem.WriteFileAsync(npmRcFile, string.Join(Environment.NewLine, proxiesToAdd.ToArray()));
            }
        }

        /// <summary>
        /// The file filter runs before the install check, so skipped files never invoke npm.
        /// </summary>
        private async Task<DependencyResolverStatus> CheckPreRequisitesStatus(string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            if (!ShouldResolveFile(fullFilePath))
            {
                return DependencyResolverStatus.Npm_FileSkippedSilentlyV7;
            }

            if (await _npmService.IsInstalled(_npmCommandExecutor))
            {
                return DependencyResolverStatus.Succeed;
            }

            _logger.Error("Npm package manager is not installed");
            return DependencyResolverStatus.Npm_NotInstalledV7;
        }

        /// <summary>
        /// The name must be package.json, compared without case. The file is resolved if
        /// package-lock.json or npm-shrinkwrap.json sits beside it, or if no yarn.lock does, so
        /// only a yarn-only folder is skipped.
        /// </summary>
        private bool ShouldResolveFile(string fullFilePath)
        {
            var shouldResolve =
                Path.GetFileName(fullFilePath).EqualsIgnoreCase("package.json") &&
                (FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, "package-lock.json") ||
                 FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, "npm-shrinkwrap.json") ||
                 !FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, YarnLockFileName));

            if (!shouldResolve)
            {
                _logger.Debug($"{nameof(NpmService)} skipped {fullFilePath}");
            }

            return shouldResolve;
        }

        /// <summary>
        /// An existing npm lock file is used as it is; lerna bootstrap runs only when neither lock
        /// file exists.
        /// </summary>
        private async Task RunLernaService(string packageJsonFileFullPath, string workingDirectory, bool useHoistFlag)
        {
            if (!FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json") &&
                !FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json"))
            {
                await _lernaCommandExecutor.RunBootstrapCommand(workingDirectory, useHoistFlag);
            }
        }

        /// <summary>
        /// Does nothing if a package-lock.json or shrinkwrap already exists. Otherwise it runs a
        /// full install when InstallDependencies is set, and otherwise asks the service only to
        /// generate the lock file.
        /// </summary>
        private async Task GeneratePackageLock(string packageJsonFileFullPath, string workingDirectory, INpmService npmService,
            bool installDependencies, bool workspaces, string? configFilePath = null)
        {
            if (!FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json") &&
                !FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json"))
            {
                if (installDependencies)
                {
                    await npmService.RunInstallCommand(_npmCommandExecutor, workingDirectory, workspaces, configFilePath);
                }
                else
                {
                    await npmService.GeneratePackageLockFile(_npmCommandExecutor, workingDirectory, workspaces, configFilePath);
                }
            }
        }

        /// <summary>
        /// extract dependencies tree and populate allDependencies dictionary
        /// <param name="allDependencies">empty dictionary</param>
        /// </summary>
        private async Task ResolveDependenciesRecursivelyNewTree(INpmService service, string projectDirectory,
            NpmListResult? npmListResult, IDictionary<string, (ResolvedDependencyId Id, ResolvedDependencyV2)> allDependencies,
            bool workspaces, bool isSignaturesVerified)
        {
            // Lists the tree again only when no listing was supplied;
            // TryResolveDependenciesNewTree always supplies one.
            npmListResult ??= await service.GenerateDependencyTree(_npmCommandExecutor, projectDirectory, workspaces);

            // Top-level entries marked missing are skipped; each remaining one is marked direct,
            // and its dev flag is inherited by its whole subtree.
            foreach (var (dependencyName, dependency) in npmListResult.Dependencies.EmptyIfNull().Where(x => !x.Value.Missing))
            {
                ExtractDependenciesRecursiveNewTree(dependency, dependencyName, allDependencies, true, dependency.Dev, isSignaturesVerified);
            }

            // Runs only after the full walk, so every child lookup can find its node in the
            // dictionary.
            CreateRelationshipBetweenResolvedDependenciesV2(allDependencies);
        }

        /// <summary>
        /// Keys nodes as "name:version", so one package version reached through several paths
        /// becomes a single node. Across visits IsDirect becomes true if any visit was direct,
        /// IsDevelopment becomes false if any visit was non-dev, and children are unioned. For
        /// example, a@1 directly under the root and again under a dev package ends as direct and
        /// non-dev.
        /// </summary>
        private void ExtractDependenciesRecursiveNewTree(PackageLockDependency dependency, string dependencyName,
            IDictionary<string, (ResolvedDependencyId Id, ResolvedDependencyV2 ResolvedDependencyV2)> extractedDependencies, bool isDirect, bool isDev, bool isSignaturesVerified)
        {
            if (dependency.Version.IsNullOrWhitespace())
            {
                _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={dependencyName}]", dependency);
                return;
            }

            // A fresh Guid is made on every visit, but only the first visit's object is stored, so
            // a node's id comes from its first visit.
            var resolvedDependency = CreateNpmDependencyV2(Guid.NewGuid(), dependencyName, dependency.Version, isDirect, isDev, isSignaturesVerified, dependency.Resolved);
            var nodeId = $"{dependencyName}:{dependency.Version}";
            // Merges flags into an already stored node before descending, and again after the
            // children are collected.
            if (extractedDependencies.ContainsKey(nodeId))
            {
                ChangeIsDirectIfNeeded(extractedDependencies[nodeId].ResolvedDependencyV2, resolvedDependency);
                ChangeIsDevIfNeeded(extractedDependencies[nodeId].ResolvedDependencyV2, resolvedDependency);
                ChangeIsNpmVerifiedIfNeeded(extractedDependencies[nodeId].ResolvedDependencyV2, resolvedDependency);
            }

            foreach (var (key, value) in dependency.Dependencies.EmptyIfNull())
            {
                // Children without a version are neither linked nor visited, consistent with the
                // check at the top of this method.
                if (value.Version.IsNullOrWhitespace())
                {
                    _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={key}]", value);
                    continue;
                }

                var childDependency = new ChildDependencyId(key, value.Version);
                if (!resolvedDependency.Children.Contains(childDependency))
                {
                    resolvedDependency.Children.Add(childDependency);
                }

                // Descendants are always indirect and inherit the dev flag of the branch being
                // walked.
                ExtractDependenciesRecursiveNewTree(value, key, extractedDependencies, false, isDev, isSignaturesVerified);
            }

            if (extractedDependencies.TryGetValue(nodeId, out var dependencies))
            {
                MergeExtractedChildrenNewTree(dependencies.ResolvedDependencyV2, resolvedDependency);
                ChangeIsDirectIfNeeded(dependencies.ResolvedDependencyV2, resolvedDependency);
                ChangeIsDevIfNeeded(dependencies.ResolvedDependencyV2, resolvedDependency);
                ChangeIsNpmVerifiedIfNeeded(dependencies.ResolvedDependencyV2, resolvedDependency);
                return;
            }

            // Stored only on the first visit; later visits fold into this entry through the merge
            // above.
            extractedDependencies[nodeId] = (resolvedDependency.Id, resolvedDependency);
        }

        /// <summary>
        /// Registers every collected node, then links it to each of its children. A link is added
        /// only when the child's ToString value matches a dictionary key built as name:version.
        /// </summary>
        private void CreateRelationshipBetweenResolvedDependenciesV2(
            IDictionary<string, (ResolvedDependencyId Id, ResolvedDependencyV2 ResolvedDependencyV2)> allDependencies)
        {
            foreach (var node in allDependencies)
            {
                var resolvedDependency = node.Value.ResolvedDependencyV2;
                var children = resolvedDependency.Children;
                _dependencyResolutionService.AddDependency(resolvedDependency);
                children.ForEach(x =>
                {
                    allDependencies.TryGetValue(x.ToString(), out var childResults);
                    // A child not present in the dictionary yields a default tuple and is skipped,
                    // so no link is added to an unknown node.
                    if (childResults.Id != null! && childResults.Item2 != null!)
                    {
                        _dependencyResolutionService.AddChildDependency(resolvedDependency, childResults.Item2);
                    }
                });
            }
        }

        private static void ChangeIsDirectIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            if (srcResolvedDependency.IsDirect)
            {
                dstResolvedDependency.IsDirect = true;
            }
        }

        private static void ChangeIsDevIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            // Development status can only be cleared: one production path makes the shared node
            // production.
            if (!srcResolvedDependency.IsDevelopment)
            {
                dstResolvedDependency.IsDevelopment = false;
            }
        }

        private static void ChangeIsNpmVerifiedIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            // Copies the incoming value whenever it differs; within one run every node gets the
            // same signature flag.
            if (dstResolvedDependency.IsNpmVerified != srcResolvedDependency.IsNpmVerified)
            {
                dstResolvedDependency.IsNpmVerified = srcResolvedDependency.IsNpmVerified;
            }
        }

        /// <summary>
        /// Appends only the children that dst does not already contain by Equals, keeping the child
        /// list free of duplicates.
        /// </summary>
        private static void MergeExtractedChildrenNewTree(ResolvedDependencyV2 dstResolvedDependency, ResolvedDependencyV2 srcResolvedDependency)
        {
            var notExistingDependencies = srcResolvedDependency.Children
                .Where(x => dstResolvedDependency.Children.All(y => !y.Equals(x)));
            dstResolvedDependency.Children.AddRange(notExistingDependencies);
        }
        
        /// <summary>
        /// The tree shape depends on ShouldUseNewTreeStructure, not on the entry point; ToArray
        /// materializes the result before it is returned.
        /// </summary>
        private IEnumerable<DependencyResolutionResult> EndDependencyResolution() =>
            _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution().ToArray()
                : _dependencyResolutionService.EndDependencyResolutionOldTree().ToArray();
        
        /// <summary>
        /// The Guid is the node id; the npm-resolved URL goes into AdditionalData, and the run-wide
        /// signature result becomes IsNpmVerified.
        /// </summary>
        private static ResolvedDependencyV2 CreateNpmDependencyV2(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, bool isSignaturesVerified, string? resolvedUrl = null) =>
            new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Npm)
            {
                AdditionalData = new ResolvedDependencyAdditionalData
                {
                    ResolvedUrl = resolvedUrl
                },
                IsNpmVerified = isSignaturesVerified
            };
    }
}

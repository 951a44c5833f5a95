/*
 * Resolves the npm dependencies declared by one package.json and records them in a shared
 * dependency resolution service, which holds status, message and results across the steps. Resolve
 * first resets that service and checks the file and npm install, then may temporarily rewrite the
 * adjacent .npmrc, either by stripping env-var lines npm cannot expand or by writing proxy
 * settings. It then generates a lock file or runs lerna bootstrap, asks an npm service for the
 * dependency tree, flattens it into nodes keyed by name and version, and links parents to
 * children. If that attempt fails or times out and partial results are enabled, a fallback npm
 * service repeats the work and package.json entries are recorded as potential private packages.
 * The .npmrc snapshot taken at the start is handed back to the file system before results are
 * returned.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Extensions;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Prerequisites;
using Peldera.SourceResolver.Npm.Proxy;
using Peldera.SourceResolver.Npm.Services;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm
{
    /// <summary>
    /// The shared resolution service is reset at the start of each Resolve call and read back at
    /// the end, so calls on one instance are meant to run one file at a time.
    /// </summary>
    public sealed class NpmDependencyResolver : IDependencyResolver
    {
        #region Readonly variables

        /// <summary>
        /// A package.json next to this file is skipped unless an npm lock or shrinkwrap file is
        /// also present.
        /// </summary>
        private const string YarnLockFileName = "yarn.lock";
        private readonly IDependencyResolutionService _dependencyResolutionService;
        /// <summary>
        /// Used only for the retry in TryFallback; the primary attempt uses _npmService.
        /// </summary>
        private readonly INpmService _npmPartialResultsFallbackService;
        private readonly ILernaCommandExecutor _lernaCommandExecutor;
        private readonly INpmProxyBuilder _proxyBuilder;
        private readonly IScanArguments _scanArguments;
        private readonly INpmService _npmService;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        #endregion

        #region Constructors

        /// <summary>
        /// Both npm services are looked up by string key in the Autofac index, so these keys must
        /// match the names they were registered under.
        /// </summary>
        public NpmDependencyResolver(
            IIndex<string, INpmService> npmServices,
            IScanArgumentsProvider scanArgumentsProvider,
            ILernaCommandExecutor lernaCommandExecutor,
            IDependencyResolutionService dependencyResolutionService,
            IFileSystem fileSystem,
            INpmProxyBuilder proxyBuilder,
            IExtendedLogger logger)
        {
            // Don't remove, we have all code with Key instead of injecting IEnumerable<IService>
            _npmPartialResultsFallbackService = npmServices["NpmPartialResultFallbackService"];
            _dependencyResolutionService = dependencyResolutionService;
            // Scan arguments are read once here and reused for every file this instance resolves.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _npmService = npmServices["NpmService"];
            _lernaCommandExecutor = lernaCommandExecutor;
            _proxyBuilder = proxyBuilder;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        #endregion

        #region Public functions

        /// <summary>
        /// Both public entry points forward to Resolve and differ only in parameter order.
        /// </summary>
        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            return await Resolve(scope, resolveOptions, baseDirectory, relativeFilePath);
        }

        public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            return await Resolve(scope, resolveOptions, baseDirectory, relativeFilePath);
        }

        #endregion

        private async Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            // The nested metadata scope is disposed when Resolve returns, on every return path.
            using var internalScope = scope.StartNewScope(nameof(NpmDependencyResolver));

            // The shared state is reset before the file path and module type are set, so the
            // setters apply to a clean resolution.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Npm);

            var preRequisitesStatus = await CheckPreRequisitesStatus(baseDirectory, relativeFilePath);
            // On InvalidFile or NpmMissing the status is recorded and results are returned at
            // once, before .npmrc is read or changed.
            if (preRequisitesStatus != DependencyResolverStatus.Success)
            {
                _dependencyResolutionService.SetDependencyResolverStatus(preRequisitesStatus);
                return EndDependencyResolution();
            }

            // Example: base "/repo" and relative "app/package.json" give "/repo/app", and the
            // config file "/repo/app/.npmrc".
            var manifestFileLocation = Path.GetDirectoryName(Path.Combine(baseDirectory, relativeFilePath)) ?? string.Empty;
            var configFile = Path.Combine(manifestFileLocation, ".npmrc");
            // The content is captured before either rewrite below, so it can be written back once
            // resolution ends.
            var configFileOriginalContent = await _fileSystem.ReadFileAsync(configFile);

            if (_scanArguments.ShouldResolvePartialResults && _fileSystem.FileExists(configFile))
            {
                // This probe runs outside the try block in TryResolveDependenciesNewTree, so a
                // rethrown prerequisite error leaves Resolve uncaught.
                await CleanEnvVarsIfNonExisting(manifestFileLocation, configFile);
            }
            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                BuildProxies(configFile);
            }

            await TryResolveDependenciesNewTree(_npmService, baseDirectory, relativeFilePath, resolveOptions);

            var dependencyResolverStatus = _dependencyResolutionService.GetDependencyResolverStatus();
            // Only Failed and Timeout lead to the fallback; PartialSuccess, LernaMissing and other
            // statuses keep the primary result.
            var shouldTryPartialResultsService = dependencyResolverStatus is DependencyResolverStatus.Failed or DependencyResolverStatus.Timeout;
            if (_scanArguments.ShouldResolvePartialResults && shouldTryPartialResultsService)
            {
                await TryFallback(resolveOptions, baseDirectory, relativeFilePath);
            }
            // The condition mirrors the two cases that may have rewritten .npmrc. A file created
            // by BuildProxies now exists too, and is handed the content read before it was
            // created.
            if (_fileSystem.FileExists(configFile) && (_scanArguments.ShouldResolvePartialResults || !_scanArguments.Proxies.IsNullOrEmpty()))
            {
                _fileSystem.RestoreContent(configFile, configFileOriginalContent);
            }

            return EndDependencyResolution();
        }

        private async Task TryFallback(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            // The fallback runs the same steps as the primary attempt with the other service, and
            // then adds the package.json declarations.
            _logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");

            await TryResolveDependenciesNewTree(_npmPartialResultsFallbackService, baseDirectory, relativeFilePath, resolveOptions);

            await CreatePotentialPrivatePackages(baseDirectory, relativeFilePath);

            // The status read here is the one the fallback attempt left, because
            // TryResolveDependenciesNewTree resets it to Success on entry.
            var dependencyResolverStatus = _dependencyResolutionService.GetDependencyResolverStatus();
            // Success after the fallback, or any dependencies held by the service, are reported as
            // PartialSuccess; otherwise the fallback's failure status such as Failed or Timeout
            // stays.
            var newStatus = dependencyResolverStatus == DependencyResolverStatus.Success || _dependencyResolutionService.HasDependencies()
                ? DependencyResolverStatus.PartialSuccess
                : dependencyResolverStatus;

            _dependencyResolutionService.SetDependencyResolverStatus(newStatus);
        }

        private async Task CreatePotentialPrivatePackages(string baseDirectory, string relativeFilePath)
        {
            // Empty or whitespace content maps to null, which makes both lists below null.
            var packageDependencies = (await _fileSystem.ReadFileAsync(Path.Combine(baseDirectory, relativeFilePath))).Map(content =>
                string.IsNullOrWhiteSpace(content)
                    ? null
                    : JsonConvert.DeserializeObject<PackageJsonDto>(content));

            var dependencies = packageDependencies?.Dependencies?.Select(x => new Package(x.Key, x.Value));
            var devDependencies = packageDependencies?.DevDependencies?.Select(x => new Package(x.Key, x.Value));

            // Runtime and dev declarations are passed separately as name and version-range pairs
            // taken straight from package.json.
            _dependencyResolutionService.AddPotentialPrivatePackage(dependencies, devDependencies);
        }

        private async Task TryResolveDependenciesNewTree(
            INpmService service,
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            // Status and message are reset on each attempt, so a failure left by the primary
            // attempt does not carry into the fallback.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            _dependencyResolutionService.SetMessage(string.Empty);

            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // The options must be NpmResolveOptions; the null-conditional reads below then fall
            // back to false or null for missing values.
            Ensure.That("resolveOptions is not NpmResolveOptions", resolveOptions is NpmResolveOptions);
            var npmResolveConfiguration = resolveOptions as NpmResolveOptions;

            var allDependencies = new Dictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)>();
            var workingDirectory = System.IO.Path.GetDirectoryName(fullFilePath);
            try
            {
                if (npmResolveConfiguration?.UseLerna ?? false)
                {
                    if (!await _lernaCommandExecutor.IsInstalled())
                    {
                        // Returning here leaves LernaMissing as the status, and that status does
                        // not trigger the fallback.
                        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.LernaMissing);
                        return;
                    }

                    await RunLernaService(fullFilePath, workingDirectory, npmResolveConfiguration.LernaHoist);
                }
                else
                {
                    // The given service does the lock generation, so the fallback may produce the
                    // lock differently from the primary service.
                    await GeneratePackageLock(fullFilePath,
                                              workingDirectory,
                                              npmResolveConfiguration?.InstallDependencies ?? false,
                                              service, npmResolveConfiguration?.ConfigFileFullPath);
                }

                // The tree comes from the same service that prepared the lock file, using the
                // folder of package.json.
                var npmDependencyTree = await service.GenerateDependencyTree(workingDirectory);
                await ResolveDependenciesRecursivelyNewTree(workingDirectory, npmDependencyTree, allDependencies);

                // The check compares top-level tree entries with unique flattened nodes. Example:
                // 3 top-level entries where one is Missing and one has no version, with no
                // children, give 1 node, 3 > 1, so PartialSuccess.
                var status = npmDependencyTree.Dependencies.Count > allDependencies.Count
                    ? DependencyResolverStatus.PartialSuccess
                    : DependencyResolverStatus.Success;

                _dependencyResolutionService.SetDependencyResolverStatus(status);
            }
            catch (PackageManagerException ex)
            {
                ex.Log(_logger);
                // A PackageManagerException carries its own status, which becomes the attempt's
                // status.
                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage("Npm package manager failed - " + ex.Message);
            }
            catch (Exception ex)
            {
                _logger.Error("NpmDependencyResolver failed.", ex);
                // Any other error maps to Failed, which lets Resolve try the fallback when partial
                // results are enabled.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                _dependencyResolutionService.SetMessage("NpmDependencyResolver failed - " + ex.Message);
            }
        }

        /// <summary>
        /// The config read is only a probe: its value is ignored, and only a failure to substitute
        /// an env var is acted on.
        /// </summary>
        private async Task CleanEnvVarsIfNonExisting(string workingDirectory, string npmRcFile)
        {
            try
            {
                await _npmService.GetPackageLockConfigValue(workingDirectory);
            }
            catch (PrerequisiteException ex)
            {
                if (ex.Error.Contains("Failed to replace env in config"))
                {
                    var fileLines = await _fileSystem.ReadAllLinesAsync(npmRcFile);
                    // Every line with "${" is dropped, not only the one npm could not expand.
                    var filteredLines = fileLines.Where(line => !line.Contains("${"));
                    await _fileSystem.WriteLinesAsync(npmRcFile, filteredLines);
                }
                else
                {
                    // Other prerequisite errors are rethrown unchanged.
                    throw;
                }
            }
        }

        private void BuildProxies(string npmRcFile)
        {
            var (httpProxy, httpsProxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            // With neither proxy value set, .npmrc is left untouched.
            if (string.IsNullOrEmpty(httpProxy) && string.IsNullOrEmpty(httpsProxy))
            {
                return;
            }

            Ensure.NotNullOrEmpty(nameof(npmRcFile), npmRcFile);
            var linesToInsert = new List<string>();

            if (!string.IsNullOrEmpty(httpProxy))
            {
                linesToInsert.Add($@"proxy={httpProxy}");
            }
            if (!string.IsNullOrEmpty(httpsProxy))
            {
                linesToInsert.Add($@"https-proxy={httpsProxy}");
            }

            if (_fileSystem.FileExists(npmRcFile))
            {
                // Lines are split on either line-ending style and blank lines are dropped. Any
                // line containing "proxy=" is removed, which covers proxy=, https-proxy= and keys
                // such as no-proxy=.
                var linesInFile = _fileSystem.ReadFile(npmRcFile)
                                             .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                                             .Where(line => !line.Contains("proxy="));
                // Old settings come first and the new proxy lines are appended, so each proxy key
                // appears once.
                var linesToWrite = linesInFile
                                    .Concat(linesToInsert)
                                    .ToArray();
                _fileSystem.WriteFile(npmRcFile, string.Join(Environment.NewLine, linesToWrite));
            }
            else
            {
                // Without an existing .npmrc, the file holds only the proxy lines.
                _fileSystem.WriteFile(npmRcFile, string.Join(Environment.NewLine, linesToInsert.ToArray()));
            }
        }

        private async Task<DependencyResolverStatus> CheckPreRequisitesStatus(string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // The file check comes before the npm install check, so a skipped file reports
            // InvalidFile even where npm is missing.
            if (!ShouldResolveFile(fullFilePath))
            {
                return DependencyResolverStatus.InvalidFile;
            }

            if (await _npmService.IsInstalled())
            {
                return DependencyResolverStatus.Success;
            }

            _logger.Error("Npm package manager is not installed");
            return DependencyResolverStatus.NpmMissing;
        }

        private bool ShouldResolveFile(string fullFilePath)
        {
            // The name must be package.json, in any case. Beside it, package-lock.json or
            // npm-shrinkwrap.json accepts the file, and so does the absence of yarn.lock. Only a
            // folder with yarn.lock and neither npm lock is rejected.
            var shouldResolveFile = Path.GetFileName(fullFilePath).EqualsIgnoreCase("package.json")
                                    && (FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, "package-lock.json")
                                        || FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, "npm-shrinkwrap.json")
                                        || !FileFolderUtils.DoesFileExistInSameFolder(fullFilePath, YarnLockFileName));

            if (!shouldResolveFile)
            {
                _logger.Debug($"NpmService skipped {fullFilePath}");
            }

            return shouldResolveFile;
        }

        private async Task RunLernaService(string packageJsonFileFullPath, string workingDirectory, bool useHoistFlag)
        {
            // Bootstrap runs only when no npm lock or shrinkwrap exists, and the hoist option is
            // passed through.
            if (!FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json")
                && !FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json"))
            {
                await _lernaCommandExecutor.RunBootstrapCommand(workingDirectory, useHoistFlag);
            }
        }

        private static async Task GeneratePackageLock(string packageJsonFileFullPath, string workingDirectory, bool installDependencies, INpmService npmService, string configFilePath = null)
        {
            // An existing lock or shrinkwrap is used as is. Otherwise a full install or a
            // lock-only generation runs, both with the optional config path.
            if (!FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json")
                && !FileFolderUtils.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json"))
            {
                if (installDependencies)
                {
                    await npmService.RunInstallCommand(workingDirectory, configFilePath);
                }
                else
                {
                    await npmService.GeneratePackageLockFile(workingDirectory, configFilePath);
                }
            }
        }

        private async Task ResolveDependenciesRecursivelyNewTree(string projectDirectory, NpmListResult npmListResult, IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies)
        {
            // A null tree is regenerated with the primary _npmService, even while the fallback is
            // running.
            var npmResult = npmListResult ?? await _npmService.GenerateDependencyTree(projectDirectory);

            // Entries flagged Missing are skipped. Each remaining top-level entry is direct, and
            // its Dev flag is passed to its whole subtree.
            foreach (var (name, packageLockDependency) in npmResult.Dependencies.EmptyIfNull().Where(x => !x.Value.Missing))
            {
                ExtractDependenciesRecursiveNewTree(packageLockDependency, name, allDependencies, isDirect: true, packageLockDependency.Dev);
            }

            // Links are created only after flattening, so a child can be found whichever branch
            // reached it first.
            CreateRelationshipBetweenResolvedDependenciesV2(allDependencies);
        }

        private void ExtractDependenciesRecursiveNewTree(PackageLockDependency dependency, string dependencyName, IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> extractedDependencies, bool isDirect, bool isDev)
        {
            // A dependency without a version is skipped together with its whole subtree.
            if (dependency.Version.IsNullOrWhitespace())
            {
                _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={dependencyName}]", dependency);
                return;
            }

            // A fresh node with a new Guid is built on each visit; when the key already exists,
            // only its children and flags are kept.
            var parsedDependency = CreateNpmDependencyV2(Guid.NewGuid(), dependencyName, dependency.Version, isDirect, isDev, dependency.Resolved);
            // Nodes are unique per name and version, so one package reached through several
            // parents becomes a single node.
            var key = $"{dependencyName}:{dependency.Version}";
            // Flags are merged before the children are walked as well as afterwards.
            if (extractedDependencies.ContainsKey(key))
            {
                ChangeIsDirectIfNeeded(extractedDependencies[key].Item2, parsedDependency);
                ChangeIsDevIfNeeded(extractedDependencies[key].Item2, parsedDependency);
            }

            foreach (var (childName, child) in dependency.Dependencies.EmptyIfNull())
            {
                if (child.Version.IsNullOrWhitespace())
                {
                    _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={childName}]", child);
                    continue;
                }

                // Children are stored as name and version ids, without duplicates, and resolved to
                // nodes later.
                var childDependencyId = new ChildDependencyId(childName, child.Version);
                if (!parsedDependency.Children.Contains(childDependencyId))
                {
                    parsedDependency.Children.Add(childDependencyId);
                }

                // Nested dependencies are never direct and inherit the dev flag of the top-level
                // entry above them.
                ExtractDependenciesRecursiveNewTree(child, childName, extractedDependencies, isDirect: false, isDev);
            }

            // Example: dev b@1 with child a@1 stores a@1 as not direct and dev. A later top-level
            // production a@1 finds that key and turns it direct and non-dev.
            if (extractedDependencies.TryGetValue(key, out var extractedDependency))
            {
                MergeExtractedChildrenNewTree(extractedDependency.Item2, parsedDependency);
                ChangeIsDirectIfNeeded(extractedDependency.Item2, parsedDependency);
                ChangeIsDevIfNeeded(extractedDependency.Item2, parsedDependency);
            }
            else
            {
                extractedDependencies[key] = (parsedDependency.Id, parsedDependency);
            }
        }

        /// <summary>
        /// Each flattened node is added once, then linked to each of its children that has a node.
        /// </summary>
        private void CreateRelationshipBetweenResolvedDependenciesV2(IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies)
        {
            foreach (var dependency in allDependencies)
            {
                var resolvedDependency = dependency.Value.Item2;
                var children = resolvedDependency.Children;
                _dependencyResolutionService.AddDependency(resolvedDependency);

                children.ForEach(x =>
                {
                    // The lookup finds a node only when the child id's string matches the
                    // "name:version" key. Children skipped for missing versions get no link, and
                    // the default tuple with nulls is ignored.
                    allDependencies.TryGetValue(x.ToString(), out var outputTuple);
                    if (outputTuple.Item1 != null && outputTuple.Item2 != null)
                    {
                        _dependencyResolutionService.AddChildDependency(resolvedDependency, outputTuple.Item2);
                    }
                });
            }
        }

        /// <summary>
        /// Direct only turns on, so one direct occurrence marks the node direct whatever the visit
        /// order.
        /// </summary>
        private static void ChangeIsDirectIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            if (srcResolvedDependency.IsDirect)
            {
                dstResolvedDependency.IsDirect = true;
            }
        }

        private static void ChangeIsDevIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            // an application is development app only if all its parents are development
            if (!srcResolvedDependency.IsDevelopment)
            {
                // The flag only moves from true to false, so the result does not depend on visit
                // order.
                dstResolvedDependency.IsDevelopment = false;
            }
        }

        private static void MergeExtractedChildrenNewTree(ResolvedDependencyV2 dstResolvedDependency, ResolvedDependencyV2 srcResolvedDependency)
        {
            // Only children not already present, compared with Equals, are appended after the
            // existing ones.
            var newChildren = srcResolvedDependency.Children.Where(x => !dstResolvedDependency.Children.Any(y => y.Equals(x)));
            dstResolvedDependency.Children.AddRange(newChildren);
        }

        private IEnumerable<DependencyResolutionResult> EndDependencyResolution()
        {
            // The scan arguments choose new or old tree output, and ToArray evaluates the results
            // once here.
            return _scanArguments.ShouldUseNewTreeStructure
                ? _dependencyResolutionService.EndDependencyResolution().ToArray()
                : _dependencyResolutionService.EndDependencyResolutionOldTree().ToArray();
        }

        private static ResolvedDependencyV2 CreateNpmDependencyV2(
            Guid nodeId,
            string name, string version,
            bool isDirect,
            bool isDevelopment,
            string resolvedUrl = null)
        {
            // The module type is always Npm, and the lock file's resolved URL, possibly null, is
            // kept in the additional data.
            return new ResolvedDependencyV2(
                nodeId,
                name,
                version,
                isDirect,
                isDevelopment,
                resolvingModuleType: ResolvingModuleType.Npm,
                additionalData: new ResolvedDependencyAdditionalData
                {
                    ResolvedUrl = resolvedUrl
                });
        }
    }
}

/*
 * Resolves the dependency tree of an npm package.json and records it in the shared
 * IDependencyResolutionService. That service is reset at the start, receives statuses, messages
 * and dependencies along the way, and yields the final results through EndDependencyResolution.
 * Before running npm, the sibling .npmrc may be edited: in partial-results mode, env-var lines and
 * unreachable registries are stripped, and proxy lines are injected when proxies are configured.
 * The original content is written back in a finally block. The primary npm service runs first; in
 * partial-results mode, a failure status triggers a second pass with the fallback service, which
 * also records package.json entries as potential private packages.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmDependencyResolver : IDependencyResolver
{
    private readonly Regex _scopedRegistriesRegex = new(@"\bregistry\s*=(?<url>.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    /// <summary>
    /// Keyed instance used only by TryFallback; the primary service below drives normal resolution,
    /// installation checks and registry reachability checks.
    /// </summary>
    private readonly INpmService _npmPartialResultsFallbackService;
    private readonly ILernaCommandExecutor _lernaCommandExecutor;
    private readonly INpmCommandExecutor _npmCommandExecutor;
    /// <summary>
    /// Supplies ScanCombinedCancellationToken, which every file read and write in this class passes
    /// on.
    /// </summary>
    private readonly CancellationTokenContext _cancellationToken;
    private readonly IScanArguments _scanArguments;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly INpmService _npmService;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// Both INpmService instances are picked from the Autofac keyed index by string key. The scan
    /// arguments and the cancellation context are captured once here, so they hold for every call
    /// on this instance.
    /// </summary>
    public NpmDependencyResolver(
        IIndex<string, INpmService> npmServices,
        IScanArgumentsProvider scanArgumentsProvider,
        INpmCommandExecutor npmCommandExecutor,
        ILernaCommandExecutor lernaCommandExecutor,
        IDependencyResolutionService dependencyResolutionService,
        IFileSystem fileSystem,
        IProxyBuilder proxyBuilder,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        ICancellationTokenProvider cancellationTokenProvider)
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
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        // The resolution service keeps state between calls, so it must be reset before any status
        // or dependency is set for this manifest.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Regular);
        // Options for another package manager end the call immediately, before any file is read or
        // edited.
        if (resolveOptions is not NpmResolveOptions npmResolveOptions)
        {
            _logger.PackageManagerShouldNotResolve("Npm", relativeFilePath);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PackageManagerShouldNotResolve);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }
        // The prerequisite check runs before .npmrc is touched, so a skipped or uninstallable
        // manifest leaves the config file untouched.
        var status = await CheckPreRequisitesStatus(baseDirectory, relativeFilePath);
        if (status != DependencyResolverStatus.Success)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(status);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }
        // GetDirectoryName can return null for a root path; the empty fallback then makes
        // configFile the bare relative name ".npmrc".
        var packageDir = _fileSystem.Path.GetDirectoryName(_fileSystem.Path.Combine(baseDirectory, relativeFilePath)) ?? string.Empty;
        var configFile = _fileSystem.Path.Combine(packageDir, ".npmrc");
        // The content is captured before any edit below so that the finally block can put it back.
        var configFileOriginalContent =
            await _fileSystem.ReadFileAsync(configFile, _logger, _cancellationToken.ScanCombinedCancellationToken);
        try
        {
            // Env-var lines are removed before registries are probed, so the rewritten file never
            // holds unresolved ${...} placeholders.
            if (_scanArguments.ShouldResolvePartialResults && _fileSystem.File.Exists(configFile))
            {
                await CleanEnvVarsIfNonExisting(configFile);
                await CleanScopedRegistriesIfUnreachable(configFile);
            }
            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                // Runs whether or not .npmrc exists; BuildProxies creates the file when it is
                // missing.
                await BuildProxies(configFile);
            }
            // TryResolveDependencies catches its own failures and reports them through the service
            // status, so the check below reads that status instead of relying on an exception.
            await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                () => TryResolveDependencies(_npmService, baseDirectory, relativeFilePath, npmResolveOptions),
                "DependencyResolver",
                relativeFilePath,
                "Npm");
            // This relies on enum ordering: any status from Success through SuccessWithErrors
            // inclusive counts as usable, and anything outside that range triggers the fallback
            // pass.
            if (_scanArguments.ShouldResolvePartialResults && _dependencyResolutionService.GetDependencyResolverStatus() is not
                (>= DependencyResolverStatus.Success and <= DependencyResolverStatus.SuccessWithErrors))
            {
                await _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
                    () => TryFallback(npmResolveOptions, baseDirectory, relativeFilePath),
                    "DependencyResolver",
                    relativeFilePath,
                    "Npm",
                    true);
            }
        }
        finally
        {
            // The condition mirrors the cases in which the file may have been rewritten above, so
            // an untouched file is not written again.
            if (_fileSystem.File.Exists(configFile) && (_scanArguments.ShouldResolvePartialResults || !_scanArguments.Proxies.IsNullOrEmpty()))
            {
                await _fileSystem.RestoreContentAsync(configFile, configFileOriginalContent, _logger, _cancellationToken.ScanCombinedCancellationToken);
            }
        }
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    /// <summary>
    /// The fallback service runs first, and its TryResolveDependencies call resets the status to
    /// Success. If that pass ends in Success or left any dependency recorded, the status is lowered
    /// to SuccessWithErrors to mark the result as partial. Otherwise the fallback's failure status
    /// stays. It returns true in every case, giving the timing delegate a result.
    /// </summary>
    private async Task<bool> TryFallback(
        NpmResolveOptions npmResolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        _logger.PackageManagerFallback("Npm", relativeFilePath);
        await TryResolveDependencies(_npmPartialResultsFallbackService, baseDirectory, relativeFilePath, npmResolveOptions);
        await CreatePotentialPrivatePackages(baseDirectory, relativeFilePath);
        var hasDependencies = _dependencyResolutionService.GetDependencyResolverStatus() == DependencyResolverStatus.Success ||
                              _dependencyResolutionService.HasDependencies();
        _dependencyResolutionService.SetDependencyResolverStatus(hasDependencies
            ? DependencyResolverStatus.SuccessWithErrors
            : _dependencyResolutionService.GetDependencyResolverStatus());
        return true;
    }

    private async Task CreatePotentialPrivatePackages(string baseDirectory, string relativeFilePath)
    {
        // package.json is read again here because the fallback needs the declared entries, not the
        // resolved tree. A blank file adds nothing.
        var content = await _fileSystem.ReadFileAsync(_fileSystem.Path.Combine(baseDirectory, relativeFilePath), _logger, _cancellationToken.ScanCombinedCancellationToken);
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }
        // Each name-to-version-spec pair becomes a Package. If deserialization yields null, both
        // sequences passed on are null. The Select sequences are lazy and are only enumerated by
        // the resolution service.
        var packageJson = JsonConvert.DeserializeObject<PackageJsonDto>(content);
        var dependencies = packageJson?.Dependencies.EmptyIfNull().Select(x => new Package(x.Key, x.Value));
        var devDependencies = packageJson?.DevDependencies.EmptyIfNull().Select(x => new Package(x.Key, x.Value));
        _dependencyResolutionService.AddPotentialPrivatePackage(dependencies, devDependencies);
    }

    private async Task<bool> TryResolveDependencies(
        INpmService service,
        string baseDirectory,
        string relativeFilePath,
        NpmResolveOptions npmResolveOptions)
    {
        Ensure.NotNull(nameof(npmResolveOptions), npmResolveOptions);
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
        // Status and message are reset on each call, so a fallback pass does not inherit the
        // primary pass's failure.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        _dependencyResolutionService.SetMessage(string.Empty);
        var fullFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        // This call sits outside the try below, so its exceptions are not turned into a status
        // here.
        var npmVersion = await service.NpmVersion(_npmCommandExecutor);
        var allDependencies = new Dictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)>();
        var workingDirectory = _fileSystem.Path.GetDirectoryName(fullFilePath)!;
        try
        {
            // With Lerna, a missing Lerna install sets LernaNotInstalled and stops this pass.
            // Otherwise Lerna bootstraps in place of the npm lock generation.
            if (npmResolveOptions.UseLerna)
            {
                if (!await _lernaCommandExecutor.IsInstalled())
                {
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.LernaNotInstalled);
                    return false;
                }
                await RunLernaService(fullFilePath, workingDirectory, npmResolveOptions.LernaHoist);
            }
            else
            {
                await GeneratePackageLock(fullFilePath, workingDirectory, service, npmResolveOptions);
            }
            var isSignaturesVerified = false;
            // Signature verification is skipped entirely in partial-results mode. Example: version
            // 8.15.0 or 9.0.0 is checked, 8.14.2 is not, and an unknown (null) version is not.
            if (!_scanArguments.ShouldResolvePartialResults)
            {
                // Support npm audit only if version >=8.15.0, older versions fails on bad exit code which we can't identified between exception/bad dependenceis and our custom exception
                if (npmVersion?.Major > 8 || (npmVersion?.Major == 8 && npmVersion.Minor >= 15))
                {
                    isSignaturesVerified = await service.IsSignaturesVerified(_npmCommandExecutor, workingDirectory);
                }
            }
            // This is an exact string comparison, so paths that differ only by a trailing
            // separator count as different directories.
            var usePackageLockDirectory = workingDirectory != npmResolveOptions.PackageLockDirectory;
            var nodeTree = await service.GenerateDependencyTree(_npmCommandExecutor, workingDirectory, npmResolveOptions.HasWorkspaces, usePackageLockDirectory, npmResolveOptions.PackageLockOnlyNotAllowed);
            // Having Missing flag means the packages-lock or npm-list (or any other command) that wasn’t able to resolved dependencies from the registry - the cache or private repo etc.
            foreach (var (dependencyName, dependency) in (nodeTree.Dependencies.EmptyIfNull()).Where(p => !p.Value.Missing))
            {
                // Only top-level entries not flagged Missing are walked. Each starts as direct
                // with its own Dev flag, and its descendants inherit that flag.
                ExtractDependenciesRecursive(
                    dependency,
                    dependencyName,
                    allDependencies,
                    true,
                    dependency.Dev,
                    isSignaturesVerified);
            }
            // Links are built only after the whole tree is flattened, so every child lookup can
            // find its target.
            CreateRelationshipBetweenResolvedDependencies(allDependencies);
            // Only top-level Missing entries lower the status to SuccessWithErrors; nested entries
            // are not checked for Missing.
            _dependencyResolutionService.SetDependencyResolverStatus(nodeTree.Dependencies.EmptyIfNull().Any(p => p.Value.Missing)
                ? DependencyResolverStatus.SuccessWithErrors
                : DependencyResolverStatus.Success);
        }
        catch (PackageManagerException e)
        {
            // A PackageManagerException carries its own status, which is stored as is.
            _logger.PackageManagerFailed("Npm", nameof(NpmDependencyResolver), nameof(TryResolveDependencies), e.Message, e);
            _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
            _dependencyResolutionService.SetMessage($"Npm package manager failed - {e.Message}");
        }
        catch (Exception e)
        {
            // Any other exception maps to ExceptionOccurred, and its message is kept for the
            // result.
            _logger.PackageManagerFailed("Npm", nameof(NpmDependencyResolver), nameof(TryResolveDependencies), e.Message, e);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ExceptionOccurred);
            _dependencyResolutionService.SetMessage($"Npm package manager dependency resolver failed - {e.Message}");
        }
        // Returns true even after a caught failure; the real outcome is the status on the
        // resolution service.
        return true;
    }

    /// <summary>
    /// Every line containing "${" is dropped, whether or not the variable is set. For example,
    /// "_authToken=${NPM_TOKEN}" disappears entirely.
    /// </summary>
    private async Task CleanEnvVarsIfNonExisting(string npmRcFile)
    {
        _logger.Debug("Cleaning environment variables from .npmrc config file");
        var content = (await _fileSystem.File.ReadAllLinesAsync(npmRcFile, _cancellationToken.ScanCombinedCancellationToken)).Where(line => !line.Contains("${"));
        await _fileSystem.File.WriteAllLinesAsync(npmRcFile, content, _cancellationToken.ScanCombinedCancellationToken);
    }

    private async Task CleanScopedRegistriesIfUnreachable(string npmRcFile)
    {
        // The filtered lines are written straight back over the file, and the original is restored
        // by ResolveDependencies.
        var fileContent = await _fileSystem.File.ReadAllLinesAsync(npmRcFile, _cancellationToken.ScanCombinedCancellationToken);
        var content = await ValidateFileRegistries(fileContent);
        await _fileSystem.File.WriteAllLinesAsync(npmRcFile, content, _cancellationToken.ScanCombinedCancellationToken);
    }

    /// <summary>
    /// Lines keep their order. A registry line is dropped only when the primary service reports its
    /// URL unreachable. Each matching line triggers its own sequential check.
    /// </summary>
    private async Task<IEnumerable<string>> ValidateFileRegistries(IEnumerable<string> content)
    {
        var lines = new List<string>();
        foreach (var line in content)
        {
            var match = _scopedRegistriesRegex.Match(line);
            if (match.Success && await _npmService.IsRegistryUnreachable(match.Groups["url"].Value))
            {
                continue;
            }
            lines.Add(line);
        }
        return lines;
    }

    private async Task BuildProxies(string npmRcFile)
    {
        // If neither proxy is produced, the file is left as it is and never created.
        var httpProxy = _proxyBuilder.GetHttpProxy(_scanArguments.Proxies, false);
        var httpsProxy = _proxyBuilder.GetHttpsProxy(_scanArguments.Proxies, false);
        if (string.IsNullOrEmpty(httpProxy) && string.IsNullOrEmpty(httpsProxy))
        {
            return;
        }
        // This check comes after the early return, so an empty path only fails when there is
        // something to write.
        Ensure.NotNullOrEmpty(nameof(npmRcFile), npmRcFile);
        var proxiesToAdd = new List<string>();
        if (!string.IsNullOrEmpty(httpProxy))
        {
            proxiesToAdd.Add("proxy=" + httpProxy);
        }
        if (!string.IsNullOrEmpty(httpsProxy))
        {
            proxiesToAdd.Add("https-proxy=" + httpsProxy);
        }
        if (_fileSystem.File.Exists(npmRcFile))
        {
            var fileContent = await _fileSystem.ReadFileAsync(npmRcFile, _logger, _cancellationToken.ScanCombinedCancellationToken);
            // RemoveEmptyEntries drops blank lines, so the rewritten file loses them.
            var fileLines = fileContent.Split(new[] {"\r\n", "\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            // Any line containing "proxy=" is removed, which also covers "https-proxy=" and
            // "noproxy=". The new lines are appended at the end. Example: "registry=R" plus
            // "proxy=old" with only an http proxy set becomes "registry=R" followed by
            // "proxy=new".
            var content = fileLines.Where(line => !line.Contains("proxy=")).Concat(proxiesToAdd).ToArray();
            await _fileSystem.WriteFileAsync(npmRcFile, string.Join(Environment.NewLine, content), _cancellationToken.ScanCombinedCancellationToken);
        }
        else
        {
            // No file exists, so a new one is written holding only the proxy lines.
            await _fileSystem.WriteFileAsync(npmRcFile, string.Join(Environment.NewLine, proxiesToAdd.ToArray()), _cancellationToken.ScanCombinedCancellationToken);
        }
    }

    /// <summary>
    /// The manifest check comes before the install check, so npm is not invoked for files this
    /// resolver skips.
    /// </summary>
    private async Task<DependencyResolverStatus> CheckPreRequisitesStatus(string baseDirectory, string relativeFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
        if (!ShouldResolveFile(baseDirectory, relativeFilePath))
        {
            _logger.PackageManagerShouldNotResolve("Npm", relativeFilePath);
            return DependencyResolverStatus.PackageManagerShouldNotResolve;
        }
        if (await _npmService.IsInstalled(_npmCommandExecutor))
        {
            return DependencyResolverStatus.Success;
        }
        _logger.PackageManagerNotInstalled("Npm");
        return DependencyResolverStatus.PackageManagerNotInstalled;
    }

    private bool ShouldResolveFile(string baseDirectory, string relativeFilePath)
    {
        var fullPath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        // The file name must be package.json in any casing. Then either a package-lock.json or
        // npm-shrinkwrap.json must sit beside it, or there must be no yarn.lock. Example:
        // package.json with only yarn.lock gives false; with yarn.lock and package-lock.json, or
        // alone, it gives true.
        var shouldResolve = _fileSystem.Path.GetFileName(fullPath).EqualsIgnoreCase("package.json") &&
               (_fileSystem.DoesFileExistInSameFolder(fullPath, "package-lock.json") ||
                _fileSystem.DoesFileExistInSameFolder(fullPath, "npm-shrinkwrap.json") ||
                !_fileSystem.DoesFileExistInSameFolder(fullPath, "yarn.lock"));
        if (!shouldResolve)
        {
            _logger.PackageManagerShouldNotResolve("Npm", relativeFilePath);
        }
        return shouldResolve;
    }

    private async Task RunLernaService(string packageJsonFileFullPath, string workingDirectory, bool useHoistFlag)
    {
        // Lerna bootstrap runs only when neither lock file exists beside the manifest; the hoist
        // flag is forwarded unchanged.
        var dependencyLockFileExists = _fileSystem.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json") ||
                                       _fileSystem.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json");
        if (!dependencyLockFileExists)
        {
            await _lernaCommandExecutor.RunBootstrapCommand(workingDirectory, useHoistFlag);
        }
    }

    private async Task GeneratePackageLock(
        string packageJsonFileFullPath,
        string workingDirectory,
        INpmService npmService,
        NpmResolveOptions options)
    {
        // When installs are allowed, either lock file beside the manifest suppresses generation.
        // Otherwise only package-lock.json in PackageLockDirectory counts, and a shrinkwrap is
        // ignored.
        var shouldGeneratePackageLock = options.InstallDependenciesAllowed
            ? !_fileSystem.DoesFileExistInSameFolder(packageJsonFileFullPath, "package-lock.json") && !_fileSystem.DoesFileExistInSameFolder(packageJsonFileFullPath, "npm-shrinkwrap.json")
            : !_fileSystem.File.Exists(_fileSystem.Path.Combine(options.PackageLockDirectory, "package-lock.json"));
        if (shouldGeneratePackageLock)
        {
            // When lock-only generation is not allowed, a full install produces the lock file
            // instead.
            if (options.PackageLockOnlyNotAllowed)
            {
                await npmService.RunInstallCommand(_npmCommandExecutor, workingDirectory, options.ConfigFileFullPath);
            }
            else
            {
                await npmService.GeneratePackageLockFile(_npmCommandExecutor, workingDirectory, options.ConfigFileFullPath);
            }
        }
    }

    private void ExtractDependenciesRecursive(
        PackageLockDependency dependency,
        string dependencyName,
        IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> extractedDependencies,
        bool isDirect,
        bool isDev,
        bool isSignaturesVerified)
    {
        // An entry without a version is skipped together with its whole subtree.
        if (dependency.Version.IsNullOrWhitespace())
        {
            _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={dependencyName}]", dependency);
            return;
        }
        // A fresh Guid is minted on every visit. When the key already exists, the stored entry and
        // its id are kept and this object only donates flags and children.
        var result = CreateNpmDependencyV2(Guid.NewGuid(), dependencyName, dependency.Version, isDirect, isDev, isSignaturesVerified, dependency.Resolved);
        // Keys combine name and version, so the same package at two versions stays as two entries.
        var key = $"{dependencyName}:{dependency.Version}";
        // Flags are merged into an existing entry before descending, so they already hold if the
        // same key recurs deeper in this subtree.
        if (extractedDependencies.TryGetValue(key, out var extractedDependency))
        {
            ChangeIsDirectIfNeeded(extractedDependency.Item2, result);
            ChangeIsDevIfNeeded(extractedDependency.Item2, result);
            ChangeIsNpmVerifiedIfNeeded(extractedDependency.Item2, result);
        }
        // There is no visited set, so a subtree that appears several times in the tree is walked
        // each time.
        foreach (var (childDependencyName, childDependency) in dependency.Dependencies.EmptyIfNull())
        {
            if (childDependency.Version.IsNullOrWhitespace())
            {
                _logger.Debug($"Dependency without version encountered while parsing dependencies. [name={childDependencyName}]", childDependency);
                continue;
            }
            var childDependencyId = new ChildDependencyId(childDependencyName, childDependency.Version);
            // This avoids duplicate child ids when the tree lists the same child twice.
            if (!result.Children.Contains(childDependencyId))
            {
                result.Children.Add(childDependencyId);
            }
            // Children are never direct. They inherit the parent's dev flag, not their own Dev
            // value.
            ExtractDependenciesRecursive(childDependency, childDependencyName, extractedDependencies, false, isDev, isSignaturesVerified);
        }
        // The key is looked up again because the recursion may have stored it meanwhile. If so,
        // this visit's children and flags are merged into that entry.
        if (extractedDependencies.TryGetValue(key, out var extractedDependency2))
        {
            MergeExtractedChildren(extractedDependency2.Item2, result);
            ChangeIsDirectIfNeeded(extractedDependency2.Item2, result);
            ChangeIsDevIfNeeded(extractedDependency2.Item2, result);
            ChangeIsNpmVerifiedIfNeeded(extractedDependency2.Item2, result);
            return;
        }
        // A key is stored only on its first completed visit.
        extractedDependencies[key] = (result.Id, result);
    }

    private void CreateRelationshipBetweenResolvedDependencies(IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies)
    {
        foreach (var (_, value) in allDependencies)
        {
            var (_, resolvedDependency) = value;
            var children = resolvedDependency.Children;
            // Every flattened entry is registered once, in dictionary enumeration order.
            _dependencyResolutionService.AddDependency(resolvedDependency);
            children.ForEach(i =>
            {
                // The lookup depends on the child id's string form matching the "name:version"
                // key. A miss yields a default tuple, and that link is skipped silently.
                allDependencies.TryGetValue(i?.ToString() ?? string.Empty, out var childDependency);
                if (childDependency.Item1 is not null && childDependency.Item2 is not null)
                {
                    _dependencyResolutionService.AddChildDependency(resolvedDependency, childDependency.Item2);
                }
            });
        }
    }

    /// <summary>
    /// Direct wins: an entry seen as direct anywhere stays direct.
    /// </summary>
    private static void ChangeIsDirectIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
    {
        if (srcResolvedDependency.IsDirect)
        {
            dstResolvedDependency.IsDirect = true;
        }
    }

    /// <summary>
    /// Production wins: one non-dev occurrence clears the dev flag. Example: reached under a dev
    /// root and again under a prod root, the entry ends as non-dev.
    /// </summary>
    private static void ChangeIsDevIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
    {
        if (!srcResolvedDependency.IsDevelopment)
        {
            dstResolvedDependency.IsDevelopment = false;
        }
    }

    /// <summary>
    /// The destination takes the source's value, so the most recent merge decides.
    /// </summary>
    private static void ChangeIsNpmVerifiedIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
    {
        if (dstResolvedDependency.IsNpmVerified != srcResolvedDependency.IsNpmVerified)
        {
            dstResolvedDependency.IsNpmVerified = srcResolvedDependency.IsNpmVerified;
        }
    }

    /// <summary>
    /// Adds the source's children that are not already present according to Equals, preserving the
    /// existing order.
    /// </summary>
    private static void MergeExtractedChildren(ResolvedDependencyV2 dstResolvedDependency, ResolvedDependencyV2 srcResolvedDependency)
    {
        var difference = srcResolvedDependency.Children.Where(x => !dstResolvedDependency.Children.Any(y => y.Equals(x)));
        dstResolvedDependency.Children.AddRange(difference);
    }

    /// <summary>
    /// Every node is a Regular module that is neither a plugin nor a test dependency. The lock
    /// file's resolved URL is kept in the additional data.
    /// </summary>
    private static ResolvedDependencyV2 CreateNpmDependencyV2(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, bool isSignaturesVerified, string? resolvedUrl = null)
    {
        var additionalData = new ResolvedDependencyAdditionalData
        {
            ResolvedUrl = resolvedUrl
        };
        return new ResolvedDependencyV2(
            nodeId,
            name,
            version,
            isDirect,
            isDevelopment,
            ResolvingModuleType.Regular,
            isPluginDependency: false,
            isTestDependency: false,
            additionalData,
            isNpmVerified: isSignaturesVerified);
    }
}

/*
 * Resolves the dependencies of one Yarn project and reports them as one root result followed by
 * one result per workspace. Before any work it records where the two Yarn configuration files live
 * and what they contained, then it may clean the config and add proxies, and it restores that
 * content on every exit path once the installed check has run. When a yarn.lock is already
 * present, and partial results are not requested, it is parsed directly. Otherwise an install is
 * run, first as a normal flow and then as a fallback flow that records packages it could not
 * install. The shared IDependencyResolutionService is reset at the start and carries status and
 * message until EndDependencyResolution builds the root result. A second class reports the Yarn
 * execution environment when a yarn.lock sits beside a package.json.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.DependencyProvider;
using Peldera.SourceResolver.Yarn.Services;

namespace Peldera.SourceResolver.Yarn;

using Peldera.SourceResolver.Infrastructure.FileSystem;

/// <summary>
/// All per-call state lives in the injected IDependencyResolutionService, which Resolve resets
/// first, so the resolver's own fields are set only by the constructor.
/// </summary>
public sealed class YarnDependencyResolver : IDependencyResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IYarnFallbackService _yarnFallbackService;
    private readonly IYarnDependenciesProvider _yarnDependenciesProvider;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IYarnConfig _yarnConfig;
    private readonly IWorkspaceManager _workspaceManager;
    private readonly IExtendedLogger _logger;
    private readonly IYarnCommandExecutor _yarnCommandExecutor;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly CancellationTokenContext _cancellationToken;

    public YarnDependencyResolver(IYarnDependenciesProvider yarnDependenciesProvider, IYarnCommandExecutor yarnCommandExecutor, IYarnFallbackService yarnFallbackService, IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem, IDependencyResolutionService dependencyResolutionService, IYarnConfig yarnConfig, IWorkspaceManager workspaceManager, IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector, ICancellationTokenProvider cancellationTokenProvider)
    {
        // Scan arguments are read once here and reused on every call for the partial-results and
        // proxy decisions.
        _scanArguments = scanArgumentsProvider.GetScanArguments();

        _yarnFallbackService = yarnFallbackService;
        _yarnCommandExecutor = yarnCommandExecutor;
        _yarnDependenciesProvider = yarnDependenciesProvider;
        _fileSystem = fileSystem;
        _dependencyResolutionService = dependencyResolutionService;
        _yarnConfig = yarnConfig;
        _workspaceManager = workspaceManager;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        // Its ScanCombinedCancellationToken is passed to every config read and restore.
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    /// <summary>
    /// YarnResolveOptions is required because the workspace set and both config paths come only
    /// from it.
    /// </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        Ensure.That("resolveOptions is not YarnResolveOptions", resolveOptions is YarnResolveOptions);

        var yarnResolveOptions = resolveOptions as YarnResolveOptions;

        return Resolve(yarnResolveOptions!, baseDirectory, relativeFilePath);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
        YarnResolveOptions yarnResolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
        Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

        // Resetting before anything is set keeps status, message and packages from an earlier call
        // out of this result.
        _dependencyResolutionService.ResetDependencyResolution();

        var fullFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Dependencies);
        // This default status stays in place on the not-installed early return, so that result
        // reports PackageManagerNotInstalled.
        _dependencyResolutionService.SetDependencyResolverStatus(
            DependencyResolverStatus.PackageManagerNotInstalled);

        // A path with no directory part gives null, which becomes an empty working directory.
        var workingDirectory = _fileSystem.Path.GetDirectoryName(fullFilePath) ?? string.Empty;

        // Original content is captured before any config edits so both files can be put back
        // afterwards.
        var (yarnrcFile, configFileOriginalContent) =
            await CollectYarnRcFile(workingDirectory, yarnResolveOptions.YarnRc, Constants.ConfigurationFileName);

        var (yarnRcYmlFile, ymlConfigOriginalContent) =
            await CollectYarnRcFile(workingDirectory, yarnResolveOptions.YarnRcYml, Constants.ConfigurationFileNameYml);

        var configList = new List<string> { yarnrcFile, yarnRcYmlFile };

        // With partial results requested, the config is cleaned before the installed check, and
        // the install path is forced later even when a yarn.lock exists.
        if (_scanArguments.ShouldResolvePartialResults)
        {
            await _yarnConfig.CleanYarnConfig(configList);
        }

        // Both configs are restored here because this return skips the try/finally below.
        if (!await _yarnCommandExecutor.IsInstalled())
        {
            _logger.Error("Yarn package manager is not installed");
            await _fileSystem.RestoreContentAsync(yarnrcFile, configFileOriginalContent, _logger, _cancellationToken.ScanCombinedCancellationToken);
            await _fileSystem.RestoreContentAsync(yarnRcYmlFile, ymlConfigOriginalContent, _logger, _cancellationToken.ScanCombinedCancellationToken);
            return _dependencyResolutionService.EndDependencyResolution().ToArray();
        }

        if (!_scanArguments.Proxies.IsNullOrEmpty())
        {
            await _yarnConfig.BuildProxies(configList);
        }

        IEnumerable<DependencyResolutionResult>? results = null;

        try
        {
            results = await ResolveDependencies(_dependencyResolutionService,
                workingDirectory,
                fullFilePath,
                yarnResolveOptions.Workspaces);
        }
        catch (PackageManagerException packageManagerException)
        {
            // PackageManagerException supplies its own status, while any other exception is
            // reported as Failed.
            packageManagerException.Log(_logger);
            _dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);
            _dependencyResolutionService.SetMessage($"Yarn package manager failed - {packageManagerException.Message}");
        }
        catch (Exception ex)
        {
            _logger.Warning($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(YarnDependencyResolver)}", ex);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            _dependencyResolutionService.SetMessage($"YarnDependencyResolver failed - {ex.Message}");
        }
        finally
        {
            // Restoring in finally puts the config back whether resolution succeeded or threw.
            await _fileSystem.RestoreContentAsync(yarnrcFile, configFileOriginalContent, _logger, _cancellationToken.ScanCombinedCancellationToken);

            await _fileSystem.RestoreContentAsync(yarnRcYmlFile, ymlConfigOriginalContent, _logger, _cancellationToken.ScanCombinedCancellationToken);
        }

        return results ?? _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    /// <summary>
    /// With no configured path, the default name is joined to the manifest directory and the
    /// original content stays empty, e.g. ("/repo/app", "", name) gives ("/repo/app/" + name, "").
    /// A configured path is used as given, not joined to the manifest directory, and its current
    /// content is read.
    /// </summary>
    private async Task<(string yarnrc, string fileOriginalContent)> CollectYarnRcFile(string manifestFileLocation, string yarnrcFile, string defaultFileName)
    {
        var fileOriginalContent = string.Empty;
        if (yarnrcFile.IsNullOrEmpty())
        {
            yarnrcFile = _fileSystem.Path.Combine(manifestFileLocation, defaultFileName);
        }
        else
        {
            fileOriginalContent = await _fileSystem.ReadFileAsync(yarnrcFile, _logger, _cancellationToken.ScanCombinedCancellationToken);
        }

        return (yarnrcFile, fileOriginalContent);
    }

    private async Task<IEnumerable<DependencyResolutionResult>>
        ResolveDependencies(
            IDependencyResolutionService dependencyResolutionService,
            string workingDirectory,
            string yarnFilePath,
            IReadOnlySet<WorkspaceFile> workspaces)
    {
        var lockFilePath = _fileSystem.Path.Combine(workingDirectory, "yarn.lock");

        // Example: yarn.lock present and partial results off takes the direct parse. Either
        // condition failing runs an install first.
        if (_fileSystem.File.Exists(lockFilePath) && !_scanArguments.ShouldResolvePartialResults)
        {
            dependencyResolutionService.SetDependencyResolverStatus(
                DependencyResolverStatus.Success);

            var logPropertyBag = new Dictionary<string, string>
            {
                { "PackageManager", "Yarn" }
            };

            // Status is set to Success before parsing, so a parse that throws is later overwritten
            // by the catch in Resolve.
            return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
                () => ManageDependencies(dependencyResolutionService, workingDirectory, workspaces), "DependencyResolver",
                logPropertyBag);
        }

        return await ResolveDependenciesWithInstallation(dependencyResolutionService, workspaces, workingDirectory,
            yarnFilePath, lockFilePath);
    }

    /// <summary>
    /// The root result is built before the workspace loop, so results[0] is always the root,
    /// followed by the workspaces in set order. failedToInstall is passed only by the fallback
    /// flow.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> ManageDependencies(
        IDependencyResolutionService dependencyResolutionService, string workingDirectory,
        IReadOnlySet<WorkspaceFile> workspaces,
        IDictionary<string, IEnumerable<MissingPackage>>? failedToInstall = null)
    {
        var dependencies =
            await _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory, workspaces);

        // Root entries are looked up by the full path of package.json in the working directory,
        // while workspace entries below are looked up by each workspace's RelativePath.
        if (failedToInstall != null)
        {
            // add missing packages to the root file package.json
            var rootPackageJsonPath = _fileSystem.Path.Combine(workingDirectory, "package.json");
            AddPotentialPrivatePackage(dependencyResolutionService, failedToInstall, rootPackageJsonPath);
        }

        var root = dependencyResolutionService.EndDependencyResolution();

        var results = new List<DependencyResolutionResult>
        {
            root
        };

        foreach (var workspaceFile in workspaces)
        {
            var workspaceLocation = workspaceFile.RelativePath;

            var originalContent = workspaceFile.OriginalContent;

            IEnumerable<MissingPackage>? workspacePrivatePackages = null;
            if (failedToInstall != null)
            {
                workspacePrivatePackages = AddPotentialPrivatePackage(dependencyResolutionService, failedToInstall, workspaceLocation);
            }

            // Each workspace result is derived from the same parsed lock dependencies, together
            // with that workspace's missing packages or null.
            results.Add(_workspaceManager.GetWorkspaceDependencies(
                dependencyResolutionService, dependencies, workspaceLocation, originalContent, workspacePrivatePackages));
        }

        return results;
    }

    /// <summary>
    /// Splits a key's missing packages by IsDev, e.g. [a(dev=false), b(dev=true)] gives production
    /// [a] and dev [b], and returns the whole list. A key absent from the dictionary adds nothing
    /// and returns null.
    /// </summary>
    private static IEnumerable<MissingPackage>? AddPotentialPrivatePackage(IDependencyResolutionService dependencyResolutionService,
        IDictionary<string, IEnumerable<MissingPackage>> failedToInstall, string key)
    {
        IEnumerable<MissingPackage>? workspacePrivatePackages = null;

        if (failedToInstall.TryGetValue(key, out var workspaceFailedToInstall))
        {
            dependencyResolutionService.AddPotentialPrivatePackage(
                workspaceFailedToInstall.Where(d => !d.IsDev),
                workspaceFailedToInstall.Where(d => d.IsDev));
            workspacePrivatePackages = workspaceFailedToInstall;
        }

        return workspacePrivatePackages;
    }

    private async Task<IEnumerable<DependencyResolutionResult>>
        ResolveDependenciesWithInstallation(IDependencyResolutionService dependencyResolutionService,
                                            IReadOnlySet<WorkspaceFile> workspaces,
                                            string workingDirectory,
                                            string yarnFilePath,
                                            string lockFilePath)
    {
        // The list puts the normal install first and the fallback second; when each runs is left
        // to CollectExecutionTimeForPackageManagerUntil.
        var tasks = new List<Func<Task<IEnumerable<DependencyResolutionResult>>>>(2)
        {
            // normal installation flow
            () => ResolveDependenciesWithInstallationNormalFlow(dependencyResolutionService, workspaces, workingDirectory),

            // fallback flow
            () => ResolveDependenciesWithInstallationFallbackFlow(dependencyResolutionService, workspaces, workingDirectory)
        };

        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerUntil(tasks,
            "DependencyResolver",
            new Dictionary<string, string>{ { "PackageManager", "Yarn" } });
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesWithInstallationNormalFlow(
        IDependencyResolutionService dependencyResolutionService,
        IReadOnlySet<WorkspaceFile> workspaces,
        string workingDirectory)
    {
        // Status becomes Success only after the install call returns.
        await _yarnCommandExecutor.InstallYarnDependencies(workingDirectory, false);

        dependencyResolutionService.SetDependencyResolverStatus(
            DependencyResolverStatus.Success);

        return await ManageDependencies(dependencyResolutionService, workingDirectory, workspaces);
    }

    private async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesWithInstallationFallbackFlow(
        IDependencyResolutionService dependencyResolutionService,
        IReadOnlySet<WorkspaceFile> workspaces,
        string workingDirectory)
    {
        var packageJsonFilePath = _fileSystem.Path.Combine(workingDirectory, "package.json");

        // The returned dictionary maps package.json paths to the packages that could not be
        // installed, and the status is then marked PartialData.
        var failedToInstall = await _yarnFallbackService.ApplyFallbackSystem(
            workingDirectory, packageJsonFilePath, workspaces, false);

        dependencyResolutionService.SetDependencyResolverStatus(
            DependencyResolverStatus.PartialData);

        return await ManageDependencies(dependencyResolutionService, workingDirectory, workspaces,
            failedToInstall);
    }
}

/// <summary>
/// Reports Yarn when at least one given path is a yarn.lock, matched case-insensitively, with a
/// package.json in the same directory under baseDirectory. Otherwise it returns an empty sequence.
/// </summary>
[ExcludeFromCodeCoverage]
internal sealed class YarnExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public YarnExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<IEnumerable<Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment>>
        GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        if (relativeFilePaths
            .Where(s => ValidYarnLock(baseDirectory, s))
            .OrderBy(p => p.Length)
            .ToList()
            .Any())
        {
            _logger.ExecutionEnvironmentAdded(Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment.Yarn);
            return Task.FromResult<IEnumerable<Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment>>(
                Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment.Yarn.ToSingleItemArray());
        }

        return Enumerable.Empty<Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment>().ToTask();
    }

    /// <summary>
    /// Example: base "/src" and path "web/yarn.lock" checks "/src/web/package.json". For a bare
    /// "yarn.lock", the directory is empty and "/src/package.json" is checked.
    /// </summary>
    private bool ValidYarnLock(string baseDirectory, string path)
    {
        return _fileSystem.Path.GetFileName(path).EqualsIgnoreCase("yarn.lock") &&
               _fileSystem.File.Exists(_fileSystem.Path.Combine(baseDirectory, _fileSystem.Path.GetDirectoryName(path) ?? string.Empty, "package.json"));
    }
}
